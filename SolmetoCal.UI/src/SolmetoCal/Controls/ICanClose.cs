/*
 * Contract pairing a bool CanClose check with a void Cleanup step.
 */
namespace SolmetoCal.Controls
{
    public interface ICanClose
    {
        bool CanClose();
        void Cleanup();
    }

}
