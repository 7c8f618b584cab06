/*
 * Names the actions that ValidateDeviceState checks. Each alias reuses an earlier member's number,
 * so an alias and its target are equal values and cannot both be case labels in one switch.
 */
namespace BrineTo.DataModel
{
    /// <summary>
    /// Actions checked through IInstrumentControl.ValidateDeviceState before they run.
    /// </summary>
    public enum DeviceOperation
    {
        ClosingDoor = 0,
        OpeningDoor,
        CoreClamping,
        CoreUnclamping,
        RegulatingTemperature,
        InsertingCartridge,
        RemovingCartridge,
        InitializingImaging,
        GoingImagingHome,
        GoingImagingReady,
        GoingImaging,
        Pumping,
        Home = GoingImagingHome,
        LoadCartridge = InsertingCartridge,
        UnloadCartridge = RemovingCartridge,
        OpenChamberCover = OpeningDoor,
        DoorAccess = OpeningDoor,
        ControlTemperature = RegulatingTemperature,
        PrimePump = Pumping,
        PositionMagneticCore = CoreClamping,
        /// <summary>
        /// Explicit numbering picks up at 12, just after Pumping; the implicit count from
        /// ClosingDoor 0 puts Pumping at 11.
        /// </summary>
        SampleProcessorLoad = 12,
        TriggerGoPositionBottom = 13,
        TriggerReturnToHomePosition = 14,
        LoadSampleWell = 15,
        ResetPump = 16,
        CartridgePresent = 17,
    }
}
