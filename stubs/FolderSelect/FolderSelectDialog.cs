// A small replacement for the outside FolderSelect library, handing on to Windows Forms' FolderBrowserDialog.
using System;
using System.Windows.Forms;

namespace FolderSelect
{
    /// <summary>
    /// Lets the user choose a folder.
    /// </summary>
    public class FolderSelectDialog
    {
        public string Title { get; set; }
        public string InitialDirectory { get; set; }
        public string FileName { get; set; }

        /// <summary>
        /// Shows the dialog; returns true when a folder was chosen, then held in FileName.
        /// </summary>
        public bool ShowDialog(IntPtr hWndOwner)
        {
            using (FolderBrowserDialog dialog = new FolderBrowserDialog())
            {
                dialog.Description = Title;
                dialog.SelectedPath = InitialDirectory;
                if (dialog.ShowDialog() != DialogResult.OK)
                {
                    return false;
                }
                FileName = dialog.SelectedPath;
                return true;
            }
        }
    }
}
