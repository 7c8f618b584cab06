/*
 * Automatic calibration choices 0 to 4, and each Find name is an alias for Center, Pr, Fpnp or
 * All.
 */
namespace BrineTo.DataModel
{
    public enum CalAutoParams
    {
        Unknown = 0,
        Center = 1,
        Pr = 2,
        Fpnp = 3,
        All = 4,
        FindCenter = Center,
        FindResolutionMarkers = Pr,
        FindFocus = Fpnp,
        FindAllOptical = All,
    }
}
