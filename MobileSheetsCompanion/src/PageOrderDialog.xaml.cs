/*
 * Lets the user type a custom page order for one song file and checks it against the file's page
 * count before accepting it. The page limit is either passed in or, when none is given, read from
 * the file manager on load, with the PDF loaded first if needed. OK first checks the text's
 * syntax, then checks every page index against the limit. Only after both pass does it expose the
 * text through PageOrder.
 */
using SelbeVel;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Text.RegularExpressions;
using System.Windows.Input;

namespace MobileSheetsCompanion;

/// <summary>
/// Interaction logic for PageOrderDialog.xaml
/// </summary>
public partial class PageOrderDialog : Window
{
    public string PageOrder { get; private set; }

    /// <summary>
    /// Typed input may contain only digits, commas, dashes and spaces; PreviewTextInput rejects any
    /// other characters.
    /// </summary>
    private Regex _regex = new Regex(@"^[-,0-9 ]+$");
    private int _maxPage;
    private SongFile _file;
    private Song _song;
    private string _currentPageOrder;
    private FileManager _fileManager;


    /// <summary>
    /// Read the page count from the file when no maximum page was given
    /// </summary>
    private bool _useFileAsMax = true;

    public PageOrderDialog(string currentPageOrder, Song song, SongFile file, FileManager fileManager)
        : this(currentPageOrder, song, file, fileManager, -1)
    {
    }

    public PageOrderDialog(string currentPageOrder, Song song, SongFile file, FileManager fileManager, int maxPage)
	{
		this.InitializeComponent();
        _currentPageOrder = currentPageOrder;
        _song = song;
        _file = file;
        _fileManager = fileManager;
        _maxPage = maxPage;
        // A maxPage of zero or less, including the -1 from the shorter constructor, means the
        // count is read from the file in Window_Loaded.
        _useFileAsMax = (_maxPage <= 0);
    }

    private void btnOK_Click(object sender, RoutedEventArgs e)
    {
        if (!CustomPageOrder.IsValidPageOrder(tbPageOrder.Text))
        {
            MessageBox.Show(this, String.Format(SelbeVel.Properties.Resources.InvalidPageOrder, tbPageOrder.Text));
            return;
        }

        var co = new CustomPageOrder(tbPageOrder.Text);
        if (!co.IsValid || !CheckMaxPage(co))
        {
            MessageBox.Show(this, String.Format(SelbeVel.Properties.Resources.PageOutOfBounds, _maxPage));
            return;
        }

        PageOrder = tbPageOrder.Text;
        DialogResult = true;
    }

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        if (_currentPageOrder.Length > 0)
        {
            tbPageOrder.Text = _currentPageOrder;
            tbPageOrder.SelectAll();
        }

        int max = 0;
        if (_useFileAsMax)
        {
            max = _fileManager.GetNumOfPages(_song, _file);
        }
        else
        {
            max = _maxPage;
        }

        // A result of -1 closes the dialog after an error naming the file. The local path is
        // shown, or the tablet path's file name when the local path is empty.
        if (max == -1)
        {
            MessageBox.Show(this, String.Format(SelbeVel.Properties.Resources.UnableToLoadFile, (_file.Path.Length == 0 ? CommonUtils.GetFileName(_file.AndroidPath) : _file.Path)));
            DialogResult = false;
            return;
        }

        //Try to load PDF
        if (max == -2)
        {
            bool isNew = false;
            int id = -1;

            _fileManager.LoadPdf(_file, _song, ref isNew, _file.Password, true, true, 0, out id);
            if(id == -4) //encrypted
            {
                DialogResult = false;
                return;
            }

            // The loaded document id is stored on the file before the page count is read again.
            _file.DocumentId = id;
            max = _fileManager.GetNumOfPages(_song, _file);
        }

        _maxPage = max;
        tbNumPages.Text = _maxPage.ToString();
    }

    /// <summary>
    /// Treats page indices as zero-based: with _maxPage 5, indices 0 to 4 pass and 5 fails. An
    /// order with no pages passes.
    /// </summary>
    private bool CheckMaxPage(CustomPageOrder order)
    {
        int count = order.PageCount;
        for (int i = 0; i < count; i++)
        {
            int p = order.GetPage(i);
            if (p >= _maxPage || p < 0)
                return false;
        }

        return true;
    }

    private void tbPageOrder_TextChanged(object sender, TextChangedEventArgs e)
    {
        // OK stays disabled while the box is empty, so btnOK_Click never sees empty text.
        btnOK.IsEnabled = (tbPageOrder.Text.Length > 0);
    }

    private void tbPageOrder_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        e.Handled = !_regex.IsMatch(e.Text);
    }
}
