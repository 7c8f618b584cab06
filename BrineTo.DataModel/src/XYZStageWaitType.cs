namespace BrineTo.DataModel
{
    /// <summary>
    /// WaitUntilIdle is zero, the default wait.
    /// </summary>
    public enum XYZStageWaitType
    {
        WaitUntilIdle,
        WaitUntilClose,
        WaitUntilCloseForNonImaging,
        WaitUntilSame,
        // Names used by MimeliaXYZStage, XYZStageControl, SimulatedXYZStage and BranoTro.InsControl.
        NO_CHECK = WaitUntilIdle,
        IMAGING = WaitUntilClose,
        PositionCheck = WaitUntilClose,
        Wait = WaitUntilClose,
        Synchronous = WaitUntilClose,
        MoveAndWait = WaitUntilClose,
        MoveAndReply = WaitUntilClose,
        MovementAndSettlingTime = WaitUntilClose,
        BLOCK = WaitUntilCloseForNonImaging,
        SETUP = WaitUntilSame,
        // Starts the move and returns at once.
        NO_WAIT = 4,
        MoveOnly = NO_WAIT,
    }
}
