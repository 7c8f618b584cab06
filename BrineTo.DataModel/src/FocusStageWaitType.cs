namespace BrineTo.DataModel
{
    /// <summary>
    /// NoWait is zero, so an unset value skips waiting.
    /// </summary>
    public enum FocusStageWaitType
    {
        NoWait = 0,
        WaitUntilIdle,
        WaitUntilCloseForRoughFocus,
        WaitUntilCloseForFineFocus,
        // Names used by DmcmMotor, FocusControl, IFocus, DoScan and DoTestWorkflow.
        Fine = WaitUntilIdle,
        UNTIL_COMPLETED = WaitUntilIdle,
        Wait = WaitUntilIdle,
        NormalSettleTime = WaitUntilIdle,
        MovementAndSettlingTime = WaitUntilIdle,
        Rough = WaitUntilCloseForRoughFocus,
        FineTarget = WaitUntilCloseForFineFocus,
        None = NoWait,
        // SimulatedFocus default; DmcmMotor treats it like NoWait.
        MayAbort = 4,
    }
}
