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
    }
}
