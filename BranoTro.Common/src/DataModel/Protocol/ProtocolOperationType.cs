using System.Runtime.Serialization;

namespace BranoTro.Common.DataModel.Protocol
{
    /// <summary>
    /// Enumerates types of operation handled by the operations of the protocols
    /// </summary>
    public enum ProtocolOperationType
    {
        /// <summary>
        /// Member names, not these numbers, are the stable identity. Unlike the other protocol
        /// enums, this type has no StringEnumConverter attribute. Newtonsoft therefore writes it as
        /// an integer unless the caller supplies a string converter, and the EnumMember texts then
        /// go unused.
        /// </summary>
        [EnumMember(Value = "IDLE")] IDLE,                                      // Setup for the next operation upon protocol start

        [EnumMember(Value = "WAIT")] WAIT,                                      // Controller directed pause in progress
        IOP_Wait = WAIT,

        [EnumMember(Value = "OPEN_DOOR")] OPEN_DOOR,                            // Command Aril to open door
        IOP_WaitForDoorOpen = OPEN_DOOR,

        [EnumMember(Value = "CLOSE_DOOR")] CLOSE_DOOR,                          // Command Aril to close door
        IOP_WaitForDoorClose = CLOSE_DOOR,

        [EnumMember(Value = "INSERT_CARTRIDGE")] INSERT_CARTRIDGE,              // Detects cartridge, prompting for cartridge insertion, updates UI
        IOP_InsertCartridge = INSERT_CARTRIDGE,

        [EnumMember(Value = "REMOVE_CARTRIDGE")] REMOVE_CARTRIDGE,              // Prompt for cartridge removal, updates the UI after determining the catridge is removed
        IOP_RemoveCartridge = REMOVE_CARTRIDGE,

        [EnumMember(Value = "CLAMP_CARTRIDGE")] CLAMP_CARTRIDGE,                // Command Aril to outer clamp Core and Cartridge
        IOP_HomePumpAndApplyClamp = CLAMP_CARTRIDGE,

        [EnumMember(Value = "UNCLAMP_CARTRIDGE")] UNCLAMP_CARTRIDGE,            // Command Aril to release outer clamp Core and Cartridge.
        IOP_HomeStageAndReleaseClamp = UNCLAMP_CARTRIDGE,

        [EnumMember(Value = "DISPENSE_SAMPLE")] DISPENSE_SAMPLE,                // Move Guillotine stage, command and monitor Guillotine blade engage / dispense step.
        IOP_DispenseSamples = DISPENSE_SAMPLE,

        [EnumMember(Value = "LOAD_SAMPLE_INTO_CHANNEL")] LOAD_SAMPLE_INTO_CHANNEL,      // Command Flow Switch to position and request emulsion flow
        IOP_LoadSampleInChannel = LOAD_SAMPLE_INTO_CHANNEL,

        [EnumMember(Value = "ADVANCE_SAMPLE_IN_CHANNEL")] ADVANCE_SAMPLE_IN_CHANNEL,      // Command Flow Switch to position and request reset flow
        IOP_AdvanceSample = ADVANCE_SAMPLE_IN_CHANNEL,

        [EnumMember(Value = "FULL_SCAN")] FULL_SCAN,                            // Move stage, command and monitor Scanner & IFIS.
        IOP_FullScan = FULL_SCAN,

        [EnumMember(Value = "STOP_SCAN")] STOP_SCAN,                            // Pause stage, issue IFIS STOP scan command.
        IOP_StopLevitationScan = STOP_SCAN,

        [EnumMember(Value = "RESET_SCAN")] RESET_SCAN,                          // Reset stage to the beginning of the scan
        IOP_ResetScan = RESET_SCAN,

        [EnumMember(Value = "INIT_LEVITATION")] INIT_LEVITATION,                // Command Aril to turn on Levitator power for initialization.
        IOP_InitLevitation = INIT_LEVITATION,

        [EnumMember(Value = "FLOW_SAMPLES")] FLOW_SAMPLES,                      // Apply Sheath Flow for samples, monitor.
        IOP_FlowSamples = FLOW_SAMPLES,

        [EnumMember(Value = "PRESCAN_CARTRIDGE")] PRESCAN_CARTRIDGE,            // Move stage and monitor sample positioning via IFIS.
        IOP_Prescan = PRESCAN_CARTRIDGE,

        [EnumMember(Value = "RESUME_SCAN_CARTRIDGE")] RESUME_SCAN_CARTRIDGE,        // Resume scan cartridge command, monitor Scanner & IFIS.
        IOP_ResumeScan = RESUME_SCAN_CARTRIDGE,

        [EnumMember(Value = "FLOW_INDIVIDUAL_SAMPLES")] FLOW_INDIVIDUAL_SAMPLES,    // Command ARIL to apply sheath flow for Idle current sample type, monitor for success.
        IOP_FlowIndvSamples = FLOW_INDIVIDUAL_SAMPLES,

        [EnumMember(Value = "CANCEL")] CANCEL,
        IOP_Cancel = CANCEL,

        [EnumMember(Value = "WAITING_FOR_TEMPERATURE")] WAITING_FOR_TEMPERATURE,
        IOP_WaitingForTemperature = WAITING_FOR_TEMPERATURE,

        [EnumMember(Value = "COMPLETING_IMAGING_ANALYSIS")] COMPLETING_IMAGING_ANALYSIS,
        IOP_CompleteImageAnalysis = COMPLETING_IMAGING_ANALYSIS,

        [EnumMember(Value = "MOVE_STAGE_TO_POSITION")] MOVE_STAGE_TO_POSITION,                    // Move stage but do not advance the experiment plan
        IOP_MoveStageToPosition = MOVE_STAGE_TO_POSITION,

        [EnumMember(Value = "OPEN_DOOR_IF_CARTRIDGE_PRESENT")] OPEN_DOOR_IF_CARTRIDGE_PRESENT,      // Command Aril to open door
        IOP_WaitForDoorOpenIfCartridgePresent = OPEN_DOOR_IF_CARTRIDGE_PRESENT,

        [EnumMember(Value = "OPEN_DOOR_IF_CARTRIDGE_NOT_PRESENT")] OPEN_DOOR_IF_CARTRIDGE_NOT_PRESENT,      // Command Aril to open door
        IOP_WaitForDoorOpenIfCartridgeNotPresent = OPEN_DOOR_IF_CARTRIDGE_NOT_PRESENT,

        [EnumMember(Value = "CLAMP_CORE")] CLAMP_CORE,

        [EnumMember(Value = "UNCLAMP_CORE")] UNCLAMP_CORE,

        [EnumMember(Value = "DETECT_CORE_FIDUCIALS")] DETECT_CORE_FIDUCIALS,
        IOP_DetectCoreFiducials = DETECT_CORE_FIDUCIALS,

        [EnumMember(Value = "DETECT_CORE_MAGNETS")] DETECT_CORE_MAGNETS,
        IOP_DetectCoreMagnets = DETECT_CORE_MAGNETS,

        [EnumMember(Value = "SHUTDOWN_INSTRUMENT")] SHUTDOWN_INSTRUMENT,
        IOP_ShutdownInstrument = SHUTDOWN_INSTRUMENT,

        [EnumMember(Value = "NO_OP")] NO_OP,
        IOP_NoOp = NO_OP,

        [EnumMember(Value = "MOVE_STAGE_TO_LOCKINGPOSITION")] MOVE_STAGE_TO_LOCKINGPOSITION,
        IOP_MoveStageToLockingPosition = MOVE_STAGE_TO_LOCKINGPOSITION,

        [EnumMember(Value = "REMOVE_CARTRIDGE_PROMPT")] REMOVE_CARTRIDGE_PROMPT,

        [EnumMember(Value = "ENABLE_USER_ATTENTION")] ENABLE_USER_ATTENTION,
        IOP_EnableUserAttention = ENABLE_USER_ATTENTION,

        [EnumMember(Value = "DISABLE_USER_ATTENTION")] DISABLE_USER_ATTENTION,
        IOP_DisableUserAttention = DISABLE_USER_ATTENTION,

        [EnumMember(Value = "START_POSTRUN_HEATING")] START_POSTRUN_HEATING,
        IOP_StartPostRunHeating = START_POSTRUN_HEATING,

        [EnumMember(Value = "RESUME_POSTRUN_HEATING")] RESUME_POSTRUN_HEATING,
        IOP_ResumePostRunHeating = RESUME_POSTRUN_HEATING,

        [EnumMember(Value = "WAITING_FOR_COOL")] WAITING_FOR_COOL,
        IOP_WaitingForCool = WAITING_FOR_COOL,

        [EnumMember(Value = "WAITING_FOR_WARM")] WAITING_FOR_WARM,
        IOP_WaitingForWarm = WAITING_FOR_WARM,

        [EnumMember(Value = "STOP_THERMAL_PROTOCOL")] STOP_THERMAL_PROTOCOL,
        IOP_StopThermalProtocol = STOP_THERMAL_PROTOCOL,

        [EnumMember(Value = "CONDITIONING_CORE")] CONDITIONING_CORE,
        IOP_ConditioningCore = CONDITIONING_CORE,

        [EnumMember(Value = "START_THERMAL_PROTOCOL")] START_THERMAL_PROTOCOL,
        IOP_StartThermalProtocol = START_THERMAL_PROTOCOL,

        [EnumMember(Value = "STOP_POSTRUN_HEATING")] STOP_POSTRUN_HEATING,
        IOP_StopPostRunHeating = STOP_POSTRUN_HEATING,

        [EnumMember(Value = "PRE_COLLECTION_TEMPERATURE")] PRE_COLLECTION_TEMPERATURE,
        IOP_PreCollectionTemperature = PRE_COLLECTION_TEMPERATURE,

        /// <summary>
        /// Values are implicit by position, so IDLE is 0 and SCAN_3D is the last number. Inserting
        /// or reordering members shifts every later number, which breaks any stored or exchanged
        /// numeric form. New operations should be appended here.
        /// </summary>
        [EnumMember(Value = "SCAN_3D")] SCAN_3D,
        IOP_3DScan = SCAN_3D,
        [EnumMember(Value = "IOP_PumpToHomePosition")] IOP_PumpToHomePosition = SCAN_3D + 1,
        [EnumMember(Value = "IOP_StageToHomePosition")] IOP_StageToHomePosition = IOP_PumpToHomePosition + 1,
    }
}
