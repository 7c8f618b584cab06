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
    }
}
