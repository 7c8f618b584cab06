namespace BrineTo.DataModel
{
    /// <summary>
    /// Move kinds passed to IsMoveSafe and EnableSafeMoveCheck.
    /// </summary>
    public enum SafeMoveType
    {
        XYZStageMove = 0,
        Unclamp,
        // Names used by InstrumentControl, DoEMCWorkflow, DoScan, CalibratorModule, MimeliaXYZStage and TmclMotor.
        XYZCoordinate = XYZStageMove,
        INSTRUMENT_ORIGIN = XYZStageMove,
        ClampOperation = Unclamp,
        ClampMotorMovement = Unclamp,
        UnClamp = Unclamp,
        None = 2,
        AllMovement = 3,
        SimpleMoveType = 4,
    }
}
