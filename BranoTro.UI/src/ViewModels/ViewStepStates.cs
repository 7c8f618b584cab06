/*
 * Three display states of a step: incomplete, active or complete.
 */
namespace BranoTro.UI.ViewModels
{
    public enum ViewStepStates
    {
        Incomplete,
        Active,
        Complete
    }
}
