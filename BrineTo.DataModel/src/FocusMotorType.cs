namespace BrineTo.DataModel
{
    /// <summary>
    /// Focus is zero, the default value.
    /// </summary>
    public enum FocusMotorType
    {
        Focus = 0,
        StageY,
        RightFocus = Focus,
        // Names used by the SolmetoCal calibration view models.
        AutoFocus = Focus,
        ObjectiveFocusMotor = Focus,
        Coarse = Focus,
        ImagingStage = StageY,
        Piezo = StageY + 1,
        Periscope,
        TopAndBottomMotorLinkedTo31Whenever,
    }
}
