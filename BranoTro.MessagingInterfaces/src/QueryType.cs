/*
 * Each member's value is read from a CommandType member, so casting a QueryType to int gives the
 * number the command tables use, and casting that int to CommandType gives the matching command.
 * The first group lists what FunctionalCommand answers. The second lists the module-level ids it
 * forwards, and most of those are counterparts of a first-group query. A new query needs its
 * CommandType member added first, because its value comes from there.
 */
namespace BranoTro.MessagingInterfaces
{
    /// <summary>
    /// Query ids that FunctionalCommand answers and forwards to the module processors. Each one
    /// carries the CommandType number of the same query, so a query keeps one number wherever it
    /// travels.
    /// </summary>
    public enum QueryType
    {
        // Answered by FunctionalCommand
        CheckDoorOpen = (int)CommandType.INS_FUNCTIONAL_OP_CHECK_DOOR_OPEN,
        /// <summary>
        /// CheckDoorOpen and this member are the only first-group queries with no module-level
        /// counterpart in the second group.
        /// </summary>
        CheckClampApplied = (int)CommandType.INS_FUNCTIONAL_OP_CHECK_CLAMP_APPLIED,
        CheckCartridgePresent = (int)CommandType.INS_FUNCTIONAL_OP_CHECK_CARTRIDGE_PRESENT,
        GetSampleStepDuration = (int)CommandType.INS_FUNCTIONAL_OP_GET_SAMPLE_STEP_DURATION,
        /// <summary>
        /// The name says Get, but the value is the scan-complete check command. GetImagingComplete
        /// is its forwarded form.
        /// </summary>
        GetScanImagingComplete = (int)CommandType.INS_FUNCTIONAL_OP_CHECK_SCAN_COMPLETE,
        GetSampleStepDescription = (int)CommandType.INS_FUNCTIONAL_OP_GET_SAMPLE_STEP_DESCRIPTION,
        GetWaitTemperatureStepDuration = (int)CommandType.INS_FUNCTIONAL_OP_GET_WAITING_TEMPERATURE_STEP_DURATION,
        IsTemperatureReached = (int)CommandType.INS_FUNCTIONAL_OP_IS_TEMPERATURE_REACHED,
        IsTemperatureReachedWithDeviation = (int)CommandType.INS_FUNCTIONAL_OP_IS_TEMPERATURE_REACHED_WITH_DEVIATION,
        CheckCoreOperationCompleted = (int)CommandType.INS_FUNCTIONAL_OP_CHECK_CORE_OPERATION_COMPLETE,
        GetWaitTemperatureStepMaxDuration = (int)CommandType.INS_FUNCTIONAL_OP_GET_WAITING_TEMPERATURE_STEP_MAX_DURATION,
        GetConditioningStepDuration = (int)CommandType.INS_FUNCTIONAL_OP_GET_CONDITIONING_STEP_DURATION,
        IsTemperatureWaitCompleted = (int)CommandType.INS_FUNCTIONAL_OP_IS_TEMPERATURE_WAIT_COMPLETED,
        IsStopPostRunHeatingRequired = (int)CommandType.INS_FUNCTIONAL_OP_IS_STOP_POSTRUN_REQUIRED,
        GetPreCollectionStepDuration = (int)CommandType.INS_FUNCTIONAL_OP_GET_PRE_COLLECTION_TEMPERATURE_STEP_DURATION,

        // Forwarded by FunctionalCommand to the sample processor, imaging and calibrator modules
        SampleProcessorModuleCheckCartridgePresent = (int)CommandType.INS_SPP_IS_CARTRIDGE_PRESENT,
        /// <summary>
        /// This is the forwarded form of GetSampleStepDuration. Every SampleProcessorModule member
        /// pairs the same way with the first-group query that has the same name after the prefix.
        /// </summary>
        SampleProcessorModuleGetSampleStepDuration = (int)CommandType.INS_SPP_GET_SAMPLE_STEP_DURATION,
        SampleProcessorModuleGetSampleStepDescription = (int)CommandType.INS_SPP_GET_SAMPLE_STEP_DESCRIPTION,
        SampleProcessorModuleGetWaitTemperatureStepDuration = (int)CommandType.INS_SPP_GET_WAIT_TEMPERATURE_DURATION,
        SampleProcessorModuleIsTemperatureReached = (int)CommandType.INS_SPP_IS_TEMPERATURE_REACHED,
        SampleProcessorModuleIsTemperatureReachedWithDeviation = (int)CommandType.INS_SPP_IS_TEMPERATURE_REACHED_WITH_DEVIATION,
        SampleProcessorModuleGetWaitTemperatureStepMaxDuration = (int)CommandType.INS_SPP_GET_WAIT_TEMPERATURE_MAX_DURATION,
        SampleProcessorModuleGetConditioningStepDuration = (int)CommandType.INS_SPP_GET_CONDITIONING_DURATION,
        SampleProcessorModuleIsTemperatureWaitCompleted = (int)CommandType.INS_SPP_IS_TEMPERATURE_WAIT_COMPLETED,
        SampleProcessorModuleIsStopPostRunHeatingRequired = (int)CommandType.INS_SPP_IS_STOP_POSTRUN_REQUIRED,
        SampleProcessorModuleGetPreCollectionStepDuration = (int)CommandType.INS_SPP_GET_PRE_COLLECTION_TEMPERATURE_DURATION,
        /// <summary>
        /// This is the imaging module's counterpart of GetScanImagingComplete. Its value comes from
        /// an INS_IMG command, not from a FunctionalCommand one.
        /// </summary>
        GetImagingComplete = (int)CommandType.INS_IMG_IS_SCAN_SEP_CHANNEL_COMPLETED,
        /// <summary>
        /// This is the calibrator module's counterpart of CheckCoreOperationCompleted, the only
        /// query forwarded to that module.
        /// </summary>
        CalibratorModuleCheckOperationCompleted = (int)CommandType.INS_CAL_CORE_OPERATION_COMPLETE,
    }
}
