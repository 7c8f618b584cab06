// Stand-in for Ookii.Dialogs.Wpf's VistaFolderBrowserDialog: the folder picker the view models open
// (Description, UseDescriptionForTitle, SelectedPath, ShowDialog), shown by the Windows Forms
// FolderBrowserDialog. The .NET Framework folder browser has no separate title, so the description
// is shown above the folder tree whichever way UseDescriptionForTitle is set.
using System.Windows.Forms;

namespace Ookii.Dialogs.Wpf
{
    public class VistaFolderBrowserDialog
    {
        /// <summary>Text shown to the user with the folder tree.</summary>
        public string Description { get; set; } = string.Empty;

        /// <summary>Kept for callers; the Windows Forms folder browser always shows the description in its body.</summary>
        public bool UseDescriptionForTitle { get; set; }

        /// <summary>The folder first selected, and after an OK the folder the user picked.</summary>
        public string SelectedPath { get; set; } = string.Empty;

        /// <summary>Shows the dialog; true when the user picked a folder, false when cancelled.</summary>
        public bool? ShowDialog()
        {
            using (var dialog = new FolderBrowserDialog())
            {
                dialog.Description = Description ?? string.Empty;
                dialog.ShowNewFolderButton = true;
                if (!string.IsNullOrEmpty(SelectedPath))
                    dialog.SelectedPath = SelectedPath;

                if (dialog.ShowDialog() != DialogResult.OK)
                    return false;

                SelectedPath = dialog.SelectedPath;
                return true;
            }
        }
    }
}
