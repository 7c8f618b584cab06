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
    }
}
