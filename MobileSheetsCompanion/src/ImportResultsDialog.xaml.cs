using System.Windows;

namespace MobileSheetsCompanion;

/// <summary>
/// Shows the summary a batch import collected: a line for each file it could not import, then the
/// count of files imported.
/// </summary>
public partial class ImportResultsDialog : Window
{
    public ImportResultsDialog(string text)
    {
        InitializeComponent();
        this.tbResults.Text = text;
    }

    private void btnOK_Click(object sender, RoutedEventArgs e)
    {
        this.DialogResult = true;
    }
}
