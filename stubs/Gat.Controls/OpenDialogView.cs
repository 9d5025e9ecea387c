// Stand-in for the Gat.Controls library: the open dialog's view, which only carries its view model.

using System.Windows.Controls;

namespace Gat.Controls
{
    /// <summary>
    /// Created by the caller to get an OpenDialogViewModel as its DataContext; the dialog itself is
    /// shown by the view model's Show().
    /// </summary>
    public class OpenDialogView : UserControl
    {
        public OpenDialogView()
        {
            DataContext = new OpenDialogViewModel();
        }

        /// <summary>
        /// The folder the dialog starts in.
        /// </summary>
        public string InitialDirectory
        {
            get => ((OpenDialogViewModelBase)DataContext).InitialDirectory;
            set => ((OpenDialogViewModelBase)DataContext).InitialDirectory = value;
        }
    }
}
