namespace BrineTo.DataModel
{
    /// <summary>
    /// Move kinds passed to IsMoveSafe and EnableSafeMoveCheck.
    /// </summary>
    public enum SafeMoveType
    {
        XYZStageMove = 0,
        Unclamp,
    }
}
