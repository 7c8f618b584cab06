/*
 * Which side of a single-sided bound a limit applies to, or equality.
 */
namespace SolmetoCal.DataModel.Limits
{
    public enum BoundLimitSingleSidedType
    {
        Equal,
        Upper,
        Lower
    }
}
