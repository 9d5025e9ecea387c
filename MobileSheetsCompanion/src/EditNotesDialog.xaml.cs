/*
 * Edits the notes of one song and, when a stored setlist is given, that song's per-setlist notes,
 * then saves whichever changed. The constructor loads the song notes if needed and keeps two
 * working objects, _songNotes and _setlistNotes. The type combo box picks which one the shared
 * controls show and edit, and each change handler writes into the picked object and sets its
 * modified flag. Alignment and text size are applied to both objects at once. OK writes only
 * flagged objects through LibraryDataManager and then calls the callback, while the text size
 * dialog's OnApplyTo writes to the database straight away.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using SelbeVel;

namespace MobileSheetsCompanion
{
    /// <summary>
    /// Interaction logic for EditNotesDialog.xaml
    /// </summary>
    public partial class EditNotesDialog : Window, NotesTextSizeDialog.NotesTextSizeListener
    {
        /// <summary>
        /// True while the controls show _songNotes; false while they show _setlistNotes.
        /// </summary>
        private bool _songSelected = true;

        private Action _onNotesEdited = null;
        private Setlist _setlist = null;
        private Song _song = null;

        /// <summary>
        /// Set by the change handlers; btnOK_Click saves only objects whose flag is set, so
        /// unchanged notes cause no database write.
        /// </summary>
        private bool _modifiedSongNotes = false;
        private bool _modifiedSetlistNotes = false;
        private SongNotes _songNotes = null;
        private SetlistSongNotes _setlistNotes = null;
        LibraryDataManager _ldm = null;

        /// <summary>
        /// 0 left, 1 center, 2 right, matching the align button images; SyncTextAlignments and
        /// OnInputNumberEntered copy it into both notes objects.
        /// </summary>
        private int _textAlignment = 0;

        /// <summary>
        /// This form leaves _songNotes and _setlistNotes null and adds no Loaded handler.
        /// </summary>
        public EditNotesDialog()
        {
            InitializeComponent();
        }

        public EditNotesDialog(Setlist setlist, Song song, LibraryDataManager ldm, Action onNotesEdited)
        {
            InitializeComponent();

            _setlist = setlist;
            _ldm = ldm;
            _song = song;
            if (_song != null)
            {
                // Notes are fetched from the database only when the song's table values were not
                // loaded and it has no notes yet.
                if (!_song.TableValuesInitialized && _song.Notes == null)
                {
                    _ldm.GetSongNotes(_song);
                }

                if (_song.Notes != null)
                {
                    // The dialog edits the object returned by Clone, which is assigned back to
                    // _song.Notes only in btnOK_Click, so Cancel leaves the _song.Notes reference
                    // as it was.
                    _songNotes = (SongNotes)_song.Notes.Clone();
                }
                else
                {
                    _songNotes = new SongNotes();
                }
            }
            else
            {
                _songNotes = new SongNotes();
            }

            // Setlist notes are looked up by song id. A missing setlist, song, map or entry yields
            // a new SetlistSongNotes, so later code never sees null here.
            if (_setlist != null && _song != null && _setlist.SongNotesMap != null)
            {
                _setlistNotes = _setlist.SongNotesMap.Get(_song.Id);

                if (_setlistNotes == null)
                {
                    _setlistNotes = new SetlistSongNotes();
                }
                else
                {
                    _setlistNotes = (SetlistSongNotes) _setlistNotes.Clone();
                }
            }
            else
            {
                _setlistNotes = new SetlistSongNotes();
            }

            _onNotesEdited = onNotesEdited;

            Loaded += new RoutedEventHandler(EditNotesDialog_Loaded);
        }

        /// <summary>
        /// Moves an element vertically by changing only its top margin; a positive dy moves it
        /// down.
        /// </summary>
        protected void OffsetElement(FrameworkElement element, double dy)
        {
            Thickness margin = element.Margin;
            element.Margin = new Thickness(margin.Left, margin.Top + dy, margin.Right, margin.Bottom);
        }

        /// <summary>
        /// The visibility check makes repeated calls harmless: the controls below move up by 28
        /// only once, the same 28 that ShowDisplayNotesComboBox moves them down, so a hide followed
        /// by a show restores the layout.
        /// </summary>
        protected void HideDisplayNotesComboBox()
        {
            if (cbDisplayNotes.Visibility != Visibility.Visible)
            {
                return;
            }

            tbDisplayNotes.Visibility = Visibility.Collapsed;
            cbDisplayNotes.Visibility = Visibility.Collapsed;

            OffsetElement(tbNotes, -28);
            OffsetElement(textBlock, -28);
            OffsetElement(btnTextSize, -28);
            OffsetElement(btnAlignLeft, -28);
            OffsetElement(btnAlignCenter, -28);
            OffsetElement(btnAlignRight, -28);
        }

        /// <summary>
        /// Mirror of HideDisplayNotesComboBox; the controls move back down before the row becomes
        /// visible.
        /// </summary>
        protected void ShowDisplayNotesComboBox()
        {
            if (cbDisplayNotes.Visibility == Visibility.Visible)
            {
                return;
            }

            OffsetElement(tbNotes, 28);
            OffsetElement(textBlock, 28);
            OffsetElement(btnTextSize, 28);
            OffsetElement(btnAlignLeft, 28);
            OffsetElement(btnAlignCenter, 28);
            OffsetElement(btnAlignRight, 28);

            tbDisplayNotes.Visibility = Visibility.Visible;
            cbDisplayNotes.Visibility = Visibility.Visible;
        }

        private void EditNotesDialog_Loaded(object sender, RoutedEventArgs e)
        {
            // Without a setlist, or with a negative setlist Id, only song notes can be edited. The
            // type selector is hidden and every control below it moves up 29 so no gap remains.
            if (_setlist == null || _setlist.Id < 0)
            {
                tbType.Visibility = Visibility.Collapsed;
                cbType.Visibility = Visibility.Collapsed;

                OffsetElement(cbShowNotes, -29);
                OffsetElement(tbDisplayNotes, -29);
                OffsetElement(cbDisplayNotes, -29);
                OffsetElement(tbNotes, -29);
                OffsetElement(textBlock, -29);
                OffsetElement(btnTextSize, -29);
                OffsetElement(btnAlignLeft, -29);
                OffsetElement(btnAlignCenter, -29);
                OffsetElement(btnAlignRight, -29);

                cbShowNotes.IsChecked = _songNotes.ShowOnLoad;
                cbDisplayNotes.SelectedIndex = _songNotes.DisplayTime;
                tbNotes.Text = _songNotes.Notes;
                _textAlignment = _songNotes.TextAlignment;
                btnTextSize.Content = _songNotes.TextSize.ToString();

                if (!_songNotes.ShowOnLoad)
                {
                    HideDisplayNotesComboBox();
                }
            }
            else
            {
                // With a setlist the dialog opens on the setlist notes; index 1 of cbType is the
                // setlist entry and index 0 the song, as CbType_SelectionChanged and
                // btnTextSize_Click also assume.
                _songSelected = false;

                cbType.SelectedIndex = 1;
                cbShowNotes.IsChecked = _setlistNotes.ShowOnLoad;
                cbDisplayNotes.SelectedIndex = _setlistNotes.DisplayTime;
                tbNotes.Text = _setlistNotes.Notes;
                _textAlignment = _setlistNotes.TextAlignment;
                btnTextSize.Content = _setlistNotes.TextSize.ToString();

                if (!_setlistNotes.ShowOnLoad)
                {
                    HideDisplayNotesComboBox();
                }
            }

            // The caret goes to the end of the text. The change handlers are attached only after
            // the initial values are set, so filling the controls sets neither modified flag.
            tbNotes.SelectionStart = tbNotes.Text.Length;
            cbType.SelectionChanged += new SelectionChangedEventHandler(CbType_SelectionChanged);
            tbNotes.TextChanged += new TextChangedEventHandler(TbNotes_TextChanged);
            cbShowNotes.Checked += new RoutedEventHandler(CbShowNotes_Checked);
            cbShowNotes.Unchecked += new RoutedEventHandler(CbShowNotes_Checked);
            cbDisplayNotes.SelectionChanged += new SelectionChangedEventHandler(CbDisplayNotes_SelectionChanged);

            // Only the current alignment's button gets the selected image; any value other than 1
            // or 2 shows as left.
            if (_textAlignment == 1)
            {
                ((Image)btnAlignCenter.Content).Source = GetImage("align_center_selected");
            }
            else if (_textAlignment == 2)
            {
                ((Image)btnAlignRight.Content).Source = GetImage("align_right_selected");
            }
            else
            {
                ((Image)btnAlignLeft.Content).Source = GetImage("align_left_selected");
            }
        }

        private void CbType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // _songSelected is updated before the controls are refilled, so the IsChecked and
            // SelectedIndex changes below reach their handlers with the newly selected object.
            // Those handlers then compare that object with its own values and set no flag.
            _songSelected = cbType.SelectedIndex == 0;

            // TextChanged is detached while the other object's text is loaded; otherwise that
            // handler would mark the object modified just because the type was switched.
            tbNotes.TextChanged -= new TextChangedEventHandler(TbNotes_TextChanged);
            if (_songSelected)
            {
                cbShowNotes.IsChecked = _songNotes.ShowOnLoad;
                cbDisplayNotes.SelectedIndex = _songNotes.DisplayTime;
                if (_songNotes.ShowOnLoad)
                {
                    ShowDisplayNotesComboBox();
                }
                else
                {
                    HideDisplayNotesComboBox();
                }
                tbNotes.Text = _songNotes.Notes;
            }
            else
            {
                cbShowNotes.IsChecked = _setlistNotes.ShowOnLoad;
                cbDisplayNotes.SelectedIndex = _setlistNotes.DisplayTime;
                if (_setlistNotes.ShowOnLoad)
                {
                    ShowDisplayNotesComboBox();
                }
                else
                {
                    HideDisplayNotesComboBox();
                }
                tbNotes.Text = _setlistNotes.Notes;
            }
            tbNotes.TextChanged += new TextChangedEventHandler(TbNotes_TextChanged);
        }

        private void CbShowNotes_Checked(object sender, RoutedEventArgs e)
        {
            if (_songSelected)
            {
                // The flag is OR-ed, so changing back to the original value keeps it set. This
                // handler serves both Checked and Unchecked.
                _modifiedSongNotes |= _songNotes.ShowOnLoad != (cbShowNotes.IsChecked == true);
                _songNotes.ShowOnLoad = cbShowNotes.IsChecked == true;
            }
            else
            {
                _modifiedSetlistNotes |= _setlistNotes.ShowOnLoad != (cbShowNotes.IsChecked == true);
                _setlistNotes.ShowOnLoad = cbShowNotes.IsChecked == true;
            }
            // The Display notes row is shown only while Show notes is checked.
            if (cbShowNotes.IsChecked == true)
            {
                ShowDisplayNotesComboBox();
            }
            else
            {
                HideDisplayNotesComboBox();
            }
        }

        private void CbDisplayNotes_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_songSelected)
            {
                // Same pattern for the display time: compare, OR into the flag, then store the
                // combo box index.
                _modifiedSongNotes |= _songNotes.DisplayTime != cbDisplayNotes.SelectedIndex;
                _songNotes.DisplayTime = cbDisplayNotes.SelectedIndex;
            }
            else
            {
                _modifiedSetlistNotes |= _setlistNotes.DisplayTime != cbDisplayNotes.SelectedIndex;
                _setlistNotes.DisplayTime = cbDisplayNotes.SelectedIndex;
            }
        }

        private void TbNotes_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_songSelected)
            {
                // Any text edit sets the flag, even one that restores the original text.
                _modifiedSongNotes = true;
                _songNotes.Notes = tbNotes.Text;
            }
            else
            {
                _modifiedSetlistNotes = true;
                _setlistNotes.Notes = tbNotes.Text;
            }
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            // _song.Notes and SongId are set before the write, so SetSongNotes receives the song
            // carrying the edited object. On failure the dialog stays open and the setlist notes
            // are not saved.
            if (_modifiedSongNotes)
            {
                _song.Notes = _songNotes;
                _songNotes.SongId = _song.Id;
                if (!_ldm.SetSongNotes(_song))
                {
                    MessageBox.Show("An error occurred while setting the song notes in the database. Please " +
                        "try again and contact Cynonix support if this continues.", "Unable to set song notes");

                    return;
                }
            }

            // Setlist notes are saved only when a setlist was given. A missing map is created
            // first, and the edited object is stored in it under the song id before the database
            // write.
            if (_modifiedSetlistNotes && _setlist != null)
            {
                if (_setlist.SongNotesMap == null)
                {
                    _setlist.SongNotesMap = new SparseArray<SetlistSongNotes>();
                }

                _setlistNotes.SongId = _song.Id;
                _setlistNotes.SetlistId = _setlist.Id;
                _setlist.SongNotesMap[_song.Id] = _setlistNotes;

                if (!_ldm.SetSetlistSongNotes(_setlist, _setlistNotes))
                {
                    MessageBox.Show("An error occurred while setting the setlist song notes in the database. Please " +
                        "try again and contact Cynonix support if this continues.", "Unable to set setlist song notes");

                    return;
                }
            }

            // The callback runs only after every flagged write has succeeded.
            if (_onNotesEdited != null)
            {
                _onNotesEdited();
            }

            Close();
        }

        /// <summary>
        /// Closing without saving drops the edits held in _songNotes and _setlistNotes, but not
        /// writes already made by OnApplyTo.
        /// </summary>
        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void btnTextSize_Click(object sender, RoutedEventArgs e)
        {
            // Index 1 of cbType means setlist notes, so the size dialog opens with that object's
            // size. This dialog is passed as the NotesTextSizeListener it implements and as owner,
            // and ShowDialog blocks until the size dialog closes.
            NotesTextSizeDialog dlg = new NotesTextSizeDialog(cbType.SelectedIndex == 1 ? _setlistNotes.TextSize : _songNotes.TextSize,
                12, 100, this, _textAlignment);
            dlg.Owner = this;

            dlg.ShowDialog();
        }

        /// <summary>
        /// Clicking the current alignment returns early. Otherwise the previously selected button,
        /// here center or right, gets its plain image back before left becomes selected and both
        /// notes objects are synced.
        /// </summary>
        private void btnAlignLeft_Click(object sender, RoutedEventArgs e)
        {
            if (_textAlignment == 0)
            {
                return;
            }

            if (_textAlignment == 1)
            {
                ((Image)btnAlignCenter.Content).Source = GetImage("align_center");
            }
            else
            {
                ((Image)btnAlignRight.Content).Source = GetImage("align_right");
            }

            _textAlignment = 0;
            ((Image)btnAlignLeft.Content).Source = GetImage("align_left_selected");

            SyncTextAlignments();
        }

        /// <summary>
        /// Same pattern as btnAlignLeft_Click, selecting center (1).
        /// </summary>
        private void btnAlignCenter_Click(object sender, RoutedEventArgs e)
        {
            if (_textAlignment == 1)
            {
                return;
            }

            if (_textAlignment == 0)
            {
                ((Image)btnAlignLeft.Content).Source = GetImage("align_left");
            }
            else
            {
                ((Image)btnAlignRight.Content).Source = GetImage("align_right");
            }

            _textAlignment = 1;
            ((Image)btnAlignCenter.Content).Source = GetImage("align_center_selected");

            SyncTextAlignments();
        }

        /// <summary>
        /// Same pattern as btnAlignLeft_Click, selecting right (2).
        /// </summary>
        private void btnAlignRight_Click(object sender, RoutedEventArgs e)
        {
            if (_textAlignment == 2)
            {
                return;
            }

            if (_textAlignment == 0)
            {
                ((Image)btnAlignLeft.Content).Source = GetImage("align_left");
            }
            else
            {
                ((Image)btnAlignCenter.Content).Source = GetImage("align_center");
            }

            _textAlignment = 2;
            ((Image)btnAlignRight.Content).Source = GetImage("align_right_selected");

            SyncTextAlignments();
        }

        /// <summary>
        /// Both notes objects share one alignment whichever one cbType shows; each flag is set only
        /// if its object actually changes.
        /// </summary>
        private void SyncTextAlignments()
        {
            if (_songNotes.TextAlignment != _textAlignment)
            {
                _songNotes.TextAlignment = _textAlignment;
                _modifiedSongNotes = true;
            }

            if (_setlistNotes.TextAlignment != _textAlignment)
            {
                _setlistNotes.TextAlignment = _textAlignment;
                _modifiedSetlistNotes = true;
            }
        }

        /// <summary>
        /// Loads a PNG from the application's Resources/Images folder through a pack URI;
        /// IgnoreColorProfile skips color profile handling when decoding.
        /// </summary>
        private BitmapImage GetImage(string name)
        {
            BitmapImage bmp = new BitmapImage();
            bmp.BeginInit();
            bmp.UriSource = new Uri("pack://application:,,,/;component/Resources/Images/" + name + ".png");
            bmp.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
            bmp.CacheOption = BitmapCacheOption.Default;
            bmp.EndInit();

            return bmp;
        }

        /// <summary>
        /// Applies a size and alignment from the text size dialog to the scope chosen by index and
        /// writes it at once inside one transaction, independent of OK. OnInputNumberEntered first
        /// updates this dialog's own objects and buttons.
        /// </summary>
        public void OnApplyTo(int index, int curValue, int alignment)
        {
            _ldm.BeginTransaction();
            OnInputNumberEntered(curValue, alignment);

            if (index == 0)
            {
                // Only the selected song
                if (_songNotes.Id >= 0)
                {
                    // Objects with a negative Id are not written here; the new size stays in them
                    // and reaches the database only if OK saves them.
                    _ldm.SetSongNotesTextSize(_song, _songNotes);
                }

                if (_setlistNotes.Id >= 0)
                {
                    _ldm.SetSetlistNotesTextSize(_setlist, _setlistNotes);
                }
            }
            else if (index == 1)
            {
                // This set only
                if (_setlist != null)
                {
                    // Index 1 updates each song in the setlist that has notes, then every setlist
                    // notes entry of this setlist, in memory. The same Id rule decides which of
                    // them are written.
                    foreach (Song song in _setlist.Songs)
                    {
                        if (song.Notes != null)
                        {
                            song.Notes.TextSize = curValue;
                            song.Notes.TextAlignment = alignment;

                            if (song.Notes.Id >= 0)
                            {
                                _ldm.SetSongNotesTextSize(song, song.Notes);
                            }
                        }
                    }

                    if (_setlist.SongNotesMap != null)
                    {
                        foreach (SetlistSongNotes notes in _setlist.SongNotesMap.Values)
                        {
                            notes.TextSize = curValue;
                            notes.TextAlignment = alignment;

                            if (notes.Id >= 0)
                            {
                                _ldm.SetSetlistNotesTextSize(_setlist, notes);
                            }
                        }
                    }
                }
            }
            else if (index == 2)
            {
                // Whole library
                foreach (Song song in _ldm.Songs)
                {
                    if (song.Notes != null)
                    {
                        song.Notes.TextSize = curValue;
                        song.Notes.TextAlignment = alignment;
                    }
                }

                foreach (Setlist set in _ldm.Setlists)
                {
                    if (set.SongNotesMap != null)
                    {
                        foreach (SetlistSongNotes songNotes in set.SongNotesMap.Values)
                        {
                            SongNotes notes = songNotes;
                            notes.TextSize = curValue;
                            notes.TextAlignment = alignment;
                        }
                    }
                }

                // Index 2 has changed every loaded song and setlist notes object in memory only;
                // this single call writes the whole library. _textAlignment equals alignment here
                // because OnInputNumberEntered has just set it.
                _ldm.SetAllNotesTextSize(curValue, _textAlignment);
            }

            // The transaction is ended with true for every index value, and then the success
            // message is shown.
            _ldm.EndTransaction(true);
            MessageBox.Show("Settings successfully applied");
        }

        /// <summary>
        /// Resets the old alignment button image and selects the new one, copies size and alignment
        /// into both notes objects, and shows the size on btnTextSize. Each object is flagged only
        /// when a value differs: size 20 with song notes already at 20 and setlist notes at 16 sets
        /// only _modifiedSetlistNotes.
        /// </summary>
        public void OnInputNumberEntered(int value, int alignment)
        {
            if (_textAlignment == 0)
            {
                ((Image)btnAlignLeft.Content).Source = GetImage("align_left");
            }
            else if (_textAlignment == 1)
            {
                ((Image)btnAlignCenter.Content).Source = GetImage("align_center");
            }
            else
            {
                ((Image)btnAlignRight.Content).Source = GetImage("align_right");
            }

            _textAlignment = alignment;

            if (_textAlignment == 1)
            {
                ((Image)btnAlignCenter.Content).Source = GetImage("align_center_selected");
            }
            else if (_textAlignment == 2)
            {
                ((Image)btnAlignRight.Content).Source = GetImage("align_right_selected");
            }
            else
            {
                ((Image)btnAlignLeft.Content).Source = GetImage("align_left_selected");
            }


            if (value != _songNotes.TextSize)
            {
                _songNotes.TextSize = value;
                _modifiedSongNotes = true;
            }
            if (alignment != _songNotes.TextAlignment)
            {
                _songNotes.TextAlignment = alignment;
                _modifiedSongNotes = true;
            }
            if (value != _setlistNotes.TextSize)
            {
                _setlistNotes.TextSize = value;
                _modifiedSetlistNotes = true;
            }
            if (alignment != _setlistNotes.TextAlignment)
            {
                _setlistNotes.TextAlignment = alignment;
                _modifiedSetlistNotes = true;
            }

            btnTextSize.Content = value.ToString();
        }
    }
}
