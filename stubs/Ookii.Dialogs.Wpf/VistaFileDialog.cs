// Stand-in for Ookii.Dialogs.Wpf's VistaOpenFileDialog and VistaSaveFileDialog: the file pickers
// SolmetoCal opens (Title, DefaultExt, Filter, FileName, ShowDialog), shown by the
// Microsoft.Win32 open and save dialogs.
using Microsoft.Win32;

namespace Ookii.Dialogs.Wpf
{
    public abstract class VistaFileDialog
    {
        public string Title { get; set; } = string.Empty;

        public string DefaultExt { get; set; } = string.Empty;

        public string Filter { get; set; } = string.Empty;

        /// <summary>The file first offered, and after an OK the file the user chose.</summary>
        public string FileName { get; set; } = string.Empty;

        /// <summary>Shows the dialog; true when the user chose a file, false when cancelled.</summary>
        public bool? ShowDialog()
        {
            FileDialog dialog = CreateDialog();
            dialog.Title = Title ?? string.Empty;
            dialog.DefaultExt = DefaultExt ?? string.Empty;
            dialog.Filter = Filter ?? string.Empty;
            dialog.FileName = FileName ?? string.Empty;

            if (dialog.ShowDialog() != true)
                return false;

            FileName = dialog.FileName;
            return true;
        }

        private protected abstract FileDialog CreateDialog();
    }

    public class VistaOpenFileDialog : VistaFileDialog
    {
        private protected override FileDialog CreateDialog() => new OpenFileDialog { CheckFileExists = true };
    }

    public class VistaSaveFileDialog : VistaFileDialog
    {
        private protected override FileDialog CreateDialog() => new SaveFileDialog { OverwritePrompt = true };
    }
}
