namespace BrineTo.DataModel
{
    /// <summary>
    /// None is zero, the default mode.
    /// </summary>
    public enum TecEMCMode
    {
        None = 0,
        Maintaining,
        Ramping,

    }
}
