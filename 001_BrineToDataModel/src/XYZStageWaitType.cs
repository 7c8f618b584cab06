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
        WaitUntilSame
    }
}
