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

        [EnumMember(Value = "OPEN_DOOR")] OPEN_DOOR,                            // Command Aril to open door

        [EnumMember(Value = "CLOSE_DOOR")] CLOSE_DOOR,                          // Command Aril to close door

        [EnumMember(Value = "INSERT_CARTRIDGE")] INSERT_CARTRIDGE,              // Detects cartridge, prompting for cartridge insertion, updates UI

        [EnumMember(Value = "REMOVE_CARTRIDGE")] REMOVE_CARTRIDGE,              // Prompt for cartridge removal, updates the UI after determining the catridge is removed

        [EnumMember(Value = "CLAMP_CARTRIDGE")] CLAMP_CARTRIDGE,                // Command Aril to outer clamp Core and Cartridge

        [EnumMember(Value = "UNCLAMP_CARTRIDGE")] UNCLAMP_CARTRIDGE,            // Command Aril to release outer clamp Core and Cartridge.

        [EnumMember(Value = "DISPENSE_SAMPLE")] DISPENSE_SAMPLE,                // Move Guillotine stage, command and monitor Guillotine blade engage / dispense step.

        [EnumMember(Value = "LOAD_SAMPLE_INTO_CHANNEL")] LOAD_SAMPLE_INTO_CHANNEL,      // Command Flow Switch to position and request emulsion flow

        [EnumMember(Value = "ADVANCE_SAMPLE_IN_CHANNEL")] ADVANCE_SAMPLE_IN_CHANNEL,      // Command Flow Switch to position and request reset flow

        [EnumMember(Value = "FULL_SCAN")] FULL_SCAN,                            // Move stage, command and monitor Scanner & IFIS.

        [EnumMember(Value = "STOP_SCAN")] STOP_SCAN,                            // Pause stage, issue IFIS STOP scan command.

        [EnumMember(Value = "RESET_SCAN")] RESET_SCAN,                          // Reset stage to the beginning of the scan

        [EnumMember(Value = "INIT_LEVITATION")] INIT_LEVITATION,                // Command Aril to turn on Levitator power for initialization.

        [EnumMember(Value = "FLOW_SAMPLES")] FLOW_SAMPLES,                      // Apply Sheath Flow for samples, monitor.

        [EnumMember(Value = "PRESCAN_CARTRIDGE")] PRESCAN_CARTRIDGE,            // Move stage and monitor sample positioning via IFIS.

        [EnumMember(Value = "RESUME_SCAN_CARTRIDGE")] RESUME_SCAN_CARTRIDGE,        // Resume scan cartridge command, monitor Scanner & IFIS.

        [EnumMember(Value = "FLOW_INDIVIDUAL_SAMPLES")] FLOW_INDIVIDUAL_SAMPLES,    // Command ARIL to apply sheath flow for Idle current sample type, monitor for success.

        [EnumMember(Value = "CANCEL")] CANCEL,

        [EnumMember(Value = "WAITING_FOR_TEMPERATURE")] WAITING_FOR_TEMPERATURE,

        [EnumMember(Value = "COMPLETING_IMAGING_ANALYSIS")] COMPLETING_IMAGING_ANALYSIS,

        [EnumMember(Value = "MOVE_STAGE_TO_POSITION")] MOVE_STAGE_TO_POSITION,                    // Move stage but do not advance the experiment plan

        [EnumMember(Value = "OPEN_DOOR_IF_CARTRIDGE_PRESENT")] OPEN_DOOR_IF_CARTRIDGE_PRESENT,      // Command Aril to open door

        [EnumMember(Value = "OPEN_DOOR_IF_CARTRIDGE_NOT_PRESENT")] OPEN_DOOR_IF_CARTRIDGE_NOT_PRESENT,      // Command Aril to open door

        [EnumMember(Value = "CLAMP_CORE")] CLAMP_CORE,

        [EnumMember(Value = "UNCLAMP_CORE")] UNCLAMP_CORE,

        [EnumMember(Value = "DETECT_CORE_FIDUCIALS")] DETECT_CORE_FIDUCIALS,

        [EnumMember(Value = "DETECT_CORE_MAGNETS")] DETECT_CORE_MAGNETS,

        [EnumMember(Value = "SHUTDOWN_INSTRUMENT")] SHUTDOWN_INSTRUMENT,

        [EnumMember(Value = "NO_OP")] NO_OP,

        [EnumMember(Value = "MOVE_STAGE_TO_LOCKINGPOSITION")] MOVE_STAGE_TO_LOCKINGPOSITION,

        [EnumMember(Value = "REMOVE_CARTRIDGE_PROMPT")] REMOVE_CARTRIDGE_PROMPT,

        [EnumMember(Value = "ENABLE_USER_ATTENTION")] ENABLE_USER_ATTENTION,

        [EnumMember(Value = "DISABLE_USER_ATTENTION")] DISABLE_USER_ATTENTION,

        [EnumMember(Value = "START_POSTRUN_HEATING")] START_POSTRUN_HEATING,

        [EnumMember(Value = "RESUME_POSTRUN_HEATING")] RESUME_POSTRUN_HEATING,

        [EnumMember(Value = "WAITING_FOR_COOL")] WAITING_FOR_COOL,

        [EnumMember(Value = "WAITING_FOR_WARM")] WAITING_FOR_WARM,

        [EnumMember(Value = "STOP_THERMAL_PROTOCOL")] STOP_THERMAL_PROTOCOL,

        [EnumMember(Value = "CONDITIONING_CORE")] CONDITIONING_CORE,

        [EnumMember(Value = "START_THERMAL_PROTOCOL")] START_THERMAL_PROTOCOL,

        [EnumMember(Value = "STOP_POSTRUN_HEATING")] STOP_POSTRUN_HEATING,

        [EnumMember(Value = "PRE_COLLECTION_TEMPERATURE")] PRE_COLLECTION_TEMPERATURE,

        /// <summary>
        /// Values are implicit by position, so IDLE is 0 and SCAN_3D is the last number. Inserting
        /// or reordering members shifts every later number, which breaks any stored or exchanged
        /// numeric form. New operations should be appended here.
        /// </summary>
        [EnumMember(Value = "SCAN_3D")] SCAN_3D,
    }
}
