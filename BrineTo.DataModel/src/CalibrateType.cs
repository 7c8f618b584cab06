namespace BrineTo.DataModel
{
    /// <summary>
    /// Unknown must stay 0 so a default value reads as Unknown; later members count up from it.
    /// </summary>
    public enum CalibrateType : int
    {
        /// <summary>
        /// Unknown must be 0
        /// </summary>
        Unknown = 0,
        Optical,
        Bottom,
        Origin,
        MagneticCore,
        Alignment,
        FocusTest,
        Brightness,
        EMC,
        Test,
        PressureSensors,
        AutofocusScores,
        FidJigTest,
        // Names used by the SolmetoCal calibration view models and CalManager.
        CoreMagnetCartridge = FidJigTest + 1,
        OpticalBackground,
        Periscope,
        InitSystem,
        RobotAll,
        AUTO,
    }
}
