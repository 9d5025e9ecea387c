// Stand-in for the Gat.Controls library: the open dialog's settings and result, shown with WPF's own file and folder dialogs.

using System.IO;
using System.Windows;
using Microsoft.Win32;

namespace Gat.Controls
{
    /// <summary>
    /// A file or folder the user picked.
    /// </summary>
    public class OpenDialogItem
    {
        public OpenDialogItem(string path)
        {
            Path = path;
        }

        public string Path { get; private set; }
    }

    /// <summary>
    /// What the dialog offers and what was picked. Show() opens a folder picker when
    /// IsDirectoryChooser is set, otherwise a file picker.
    /// </summary>
    public class OpenDialogViewModelBase
    {
        public bool IsDirectoryChooser { get; set; }

        /// <summary>
        /// Kept for callers; the folder picker only offers folders.
        /// </summary>
        public bool CanSelectFiles { get; set; } = true;

        /// <summary>
        /// Kept for callers; the system dialogs keep their own button text.
        /// </summary>
        public string OpenText { get; set; }

        public Window Owner { get; set; }

        /// <summary>
        /// Kept for callers; the system dialogs place themselves over their owner.
        /// </summary>
        public WindowStartupLocation StartupLocation { get; set; }

        public string Caption { get; set; }

        /// <summary>
        /// Patterns such as "*.pdf;*.txt", or a full "Name|patterns" filter.
        /// </summary>
        public string FileFilter { get; set; }

        internal string InitialDirectory { get; set; }

        public OpenDialogItem SelectedFile { get; private set; }

        public OpenDialogItem SelectedFolder { get; private set; }

        public string SelectedFilePath { get; private set; }

        /// <summary>
        /// Shows the dialog; true when the user picked something, and the Selected properties then
        /// hold it.
        /// </summary>
        public bool? Show()
        {
            SelectedFile = null;
            SelectedFolder = null;
            SelectedFilePath = null;
            string start = string.IsNullOrEmpty(InitialDirectory) ? null : InitialDirectory.TrimEnd('\\', '/');
            if (start != null && !Directory.Exists(start))
            {
                start = null;
            }

            if (IsDirectoryChooser)
            {
                OpenFolderDialog folderDialog = new OpenFolderDialog { Title = Caption, InitialDirectory = start };
                bool? picked = Owner != null ? folderDialog.ShowDialog(Owner) : folderDialog.ShowDialog();
                if (picked == true)
                {
                    SelectedFolder = new OpenDialogItem(folderDialog.FolderName);
                    SelectedFilePath = folderDialog.FolderName;
                }
                return picked;
            }

            OpenFileDialog fileDialog = new OpenFileDialog { Title = Caption, InitialDirectory = start };
            if (!string.IsNullOrEmpty(FileFilter))
            {
                fileDialog.Filter = FileFilter.Contains("|") ? FileFilter : FileFilter + "|" + FileFilter;
            }
            bool? result = Owner != null ? fileDialog.ShowDialog(Owner) : fileDialog.ShowDialog();
            if (result == true)
            {
                SelectedFile = new OpenDialogItem(fileDialog.FileName);
                SelectedFilePath = fileDialog.FileName;
            }
            return result;
        }
    }

    /// <summary>
    /// The view model an OpenDialogView carries as its DataContext.
    /// </summary>
    public class OpenDialogViewModel : OpenDialogViewModelBase
    {
    }
}
