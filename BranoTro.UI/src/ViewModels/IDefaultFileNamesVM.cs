/*
 * Lets a view model supply the default name for an output file.
 */
namespace BranoTro.UI.ViewModels
{
    public interface IDefaultFileNamesVM
    {
        string DefaultOutputFileName();
    }
}
