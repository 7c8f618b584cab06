/*
 * Four enum members with implicit values 0 through 3, Apple first.
 */
namespace SolmetoCal.UI.Views
{
    public enum RecordValues
    {
        Apple,
        Banana,
        Coconut,
        Dambul
    }
}
