/*
 * Builds a plain-text list of songs for a dialog, taking them from the whole library, one setlist
 * or one collection, sorting them and rendering one line per song. Generate is the hub: it picks
 * the source from cbFrom and cbSetlist, orders the songs either through the group's own sorting or
 * through Sort and CompareSongs, loads uninitialized songs when MIDI output is needed, and joins
 * GetSongText results into tbList. GetSongText formats a song either from the field checkboxes or
 * from a bracketed custom format string, and ShowExample runs it on a built-in sample song. The
 * _initializing flag is shared by the handlers and suppresses regeneration while controls are set
 * up or changed in code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SelbeVel;

namespace MobileSheetsCompanion {
    public partial class GenerateSongListDialog : Window {
        /// <summary>
        /// Supplies the songs, setlists and collections; only the constructor that takes a
        /// LibraryDataManager assigns it.
        /// </summary>
        private LibraryDataManager _ldm;
        /// <summary>
        /// Turns each MIDI command into text for GetMidiString; both constructors create it.
        /// </summary>
        private MidiFormatter      _midiFormatter;
        /// <summary>
        /// Current sort field, cast from cbSort's selected index; it starts as Title, the first
        /// enum value.
        /// </summary>
        private FormatField        _sort;

        /// <summary>
        /// Comparison delegate for List.Sort, driven by _sort and _ascending. Title compares the
        /// titles, and it only applies through Sort when descending, where it reverses the title
        /// order.
        /// </summary>
        public int CompareSongs(Song song1, Song song2) {
            // Ordinal comparison orders by character code, so uppercase sorts before lowercase:
            // "Zebra" comes before "apple". Multiplying by -1 reverses that order when _ascending
            // is false.
            switch (_sort) {
                case FormatField.Title:      return string.Compare(song1.Title, song2.Title, StringComparison.Ordinal) * (_ascending ? 1 : -1);
                case FormatField.Artists:    return string.Compare(song1.ArtistsStr, song2.ArtistsStr, StringComparison.Ordinal) * (_ascending ? 1 : -1);
                case FormatField.Genres:     return string.Compare(song1.GenresStr, song2.GenresStr, StringComparison.Ordinal) * (_ascending ? 1 : -1);
                case FormatField.Albums:     return string.Compare(song1.AlbumsStr, song2.AlbumsStr, StringComparison.Ordinal) * (_ascending ? 1 : -1);
                // Difficulty and Rating compare as numbers, not as text.
                case FormatField.Difficulty: return song1.Difficulty.CompareTo(song2.Difficulty) * (_ascending ? 1 : -1);
                case FormatField.Keys:       return song1.KeysStr.CompareTo(song2.KeysStr) * (_ascending ? 1 : -1);
                case FormatField.Composers:  return string.Compare(song1.ComposersStr, song2.ComposersStr, StringComparison.Ordinal) * (_ascending ? 1 : -1);
                case FormatField.SourceTypes: return string.Compare(song1.SourceTypesStr, song2.SourceTypesStr, StringComparison.Ordinal) * (_ascending ? 1 : -1);
                case FormatField.CustomGroups: return string.Compare(song1.CustomGroupsStr, song2.CustomGroupsStr, StringComparison.Ordinal) * (_ascending ? 1 : -1);
                case FormatField.Signatures: return string.Compare(song1.SignaturesStr, song2.SignaturesStr, StringComparison.Ordinal) * (_ascending ? 1 : -1);
                case FormatField.Years:      return string.Compare(song1.YearsStr, song2.YearsStr, StringComparison.Ordinal) * (_ascending ? 1 : -1);
                case FormatField.Custom:     return string.Compare(song1.Custom, song2.Custom, StringComparison.Ordinal) * (_ascending ? 1 : -1);
                case FormatField.Custom2:     return string.Compare(song1.Custom2, song2.Custom2, StringComparison.Ordinal) * (_ascending ? 1 : -1);
                case FormatField.Rating:     return song1.Rating.CompareTo(song2.Rating) * (_ascending ? 1 : -1);
                case FormatField.Tempos:     return string.Compare(song1.TemposStr, song2.TemposStr, StringComparison.Ordinal) * (_ascending ? 1 : -1);
                // Files compares the comma-joined file names from GetSongFiles, so songs are
                // ordered by their first file name, then by the rest.
                case FormatField.Files:        return string.Compare(GetSongFiles(song1), GetSongFiles(song2), StringComparison.Ordinal) * (_ascending ? 1 : -1);
                case FormatField.Collections:  return string.Compare(song1.CollectionsStr, song2.CollectionsStr, StringComparison.Ordinal) * (_ascending ? 1 : -1);
                case FormatField.DateCreated:  return song1.DateCreated.CompareTo(song2.DateCreated);
                case FormatField.LastModified: return song1.LastModified.CompareTo(song2.LastModified);
                case FormatField.MidiCommands: return GetMidiString(song1).CompareTo(GetMidiString(song2));
                case FormatField.SongId: return song1.SongId.CompareTo(song2.SongId);
                // Unmatched fields report every pair as equal; List.Sort is not stable, so equal
                // songs may come out in any order.
                default: return 0;
            }
        }

        /// <summary>
        /// Joins the formatted text of the song's MIDI commands with " | " between them, so two
        /// commands give "A | B" and none gives an empty string. Sorting and both output modes use
        /// it.
        /// </summary>
        private string GetMidiString(Song song) {
            var sb = new StringBuilder(128);
            foreach (var cmd in song.MidiCommands) {
                if (sb.Length > 0) {
                    sb.Append(" | ");
                }
                sb.Append(_midiFormatter.FormatTypeAndValue(cmd));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Orders songs by _sort and _ascending through CompareSongs. For Title ascending the input
        /// list is returned as is, without a copy, so the caller gets back the same list object it
        /// passed in.
        /// </summary>
        List<Song> Sort(List<Song> songs) {
            if (_sort == FormatField.Title && _ascending) { return songs; }
            // Sorting a copy leaves the library or group list in its own order.
            var sortedList = new List<Song>(songs);
            sortedList.Sort(CompareSongs);
            return sortedList;
        }

        /// <summary>
        /// Sort fields and format keywords. cbSort_SelectionChanged casts the selected index to
        /// this enum, so the value order has to match the item order of the sort combo box.
        /// </summary>
        enum FormatField {
            Title,
            Artists,
            Genres,
            Albums,
            Difficulty,
            Keys,
            Composers,
            SourceTypes,
            CustomGroups,
            Signatures,
            Years,
            Custom,
            Custom2,
            Rating,
            Tempos,
            Files,
            Collections,
            DateCreated,
            LastModified,
            MidiCommands,
            SongId
        }

        /// <summary>
        /// Sample song filled in by the LibraryDataManager constructor and rendered by ShowExample
        /// to preview the chosen format.
        /// </summary>
        private Song _example = new Song();
        /// <summary>
        /// While true, Generate, GetSongText and the selection handlers return at once; code sets
        /// it around programmatic combo box changes so the handlers don't act on half-updated
        /// state.
        /// </summary>
        private bool _initializing = true;
        /// <summary>
        /// Sort direction for CompareSongs, kept in step with cbAscending by cbAscending_Checked.
        /// </summary>
        private bool _ascending = true;
        /// <summary>
        /// Replaced in the constructor by the sort combo box's item count, which is also the index
        /// where cbFrom_SelectionChanged appends its Setlist or Collection item; with 18 fixed
        /// items that item lands at index 18.
        /// </summary>
        private int _sortMax = 18; // count of sorts in combo box that can always be displayed

        /// <summary>
        /// Maps the text between brackets in a custom format to a field. Lookup uses the trimmed
        /// text and the default case-sensitive comparer, so "[title]" is not a keyword and prints
        /// as "title". "Books" and "Albums" both select Albums.
        /// </summary>
        private Dictionary<string, FormatField> _formatMap = new Dictionary<string, FormatField>() {
            {"Title", FormatField.Title}, {"Artists", FormatField.Artists}, {"Genres", FormatField.Genres}, {"Books", FormatField.Albums},
            {"Albums", FormatField.Albums},
            {"Difficulty", FormatField.Difficulty}, {"Keys", FormatField.Keys}, {"Composers", FormatField.Composers},
            {"SourceTypes", FormatField.SourceTypes},
            {"Custom Groups", FormatField.CustomGroups},
            {"Signatures", FormatField.Signatures}, {"Years", FormatField.Years}, {"Custom", FormatField.Custom}, {"Custom2", FormatField.Custom2},
            {"Rating", FormatField.Rating}, {"Tempos", FormatField.Tempos}, {"Files", FormatField.Files},
            {"Collections", FormatField.Collections},
            {"Date Created", FormatField.DateCreated},
            {"Date Modified", FormatField.LastModified},
            {"MIDI Commands", FormatField.MidiCommands}, {"Song ID", FormatField.SongId}
        };

        /// <summary>
        /// With this constructor _ldm stays null and _initializing stays true, so Generate and
        /// GetSongText return at once.
        /// </summary>
        public GenerateSongListDialog() {
            InitializeComponent();
            _midiFormatter = new MidiFormatter(false);
        }

        /// <summary>
        /// Sets up the dialog over a library, builds the sample song and fills both the list and
        /// the preview.
        /// </summary>
        public GenerateSongListDialog(LibraryDataManager ldm) {
            _ldm = ldm;
            InitializeComponent();
            // Read before any Setlist or Collection item is appended, so it counts only the fixed
            // sort items.
            _sortMax = cbSort.Items.Count;
            tbFormat.LostFocus += tbFormat_LostFocus;
            // The group sort chooser stays hidden until a setlist or collection is selected.
            cbSortSetlist.Visibility = Visibility.Hidden;

            _example.Title = "Let It Be";
            _example.Artists = new Artist[1] { new Artist(-1, "The Beatles") };
            _example.Genres = new Genre[1] { new Genre(-1, "Rock") };
            _example.Albums = new Album[1] { new Album(-1, "Let It Be") };
            _example.Difficulty = 0;
            _example.Keys = new SelbeVel.Key[1] { new SelbeVel.Key(-1, "C") };
            _example.Composers = new Composer[1] { new Composer(-1, "Paul McCartney") };
            _example.SourceTypes = new SourceType[1] {new SourceType(-1, "Piano")};
            _example.CustomGroups = new CustomGroup[1] {new CustomGroup(-1, "CustomGroup")};
            _example.Signatures = new Signature[1] {new Signature(-1, "4/4")};
            _example.Years = new Year[1] { new Year(-1, "1970") };
            _example.Custom = "Custom";
            _example.Custom2 = "Custom 2";
            _example.Rating = 3;
            _example.Tempos = new[] {139}.ToList();
            _example.Files.Add(new SongFile("LetItBe.pdf", 1, 1, "1-5", 5, 0));
            _example.Collections = new Collection[2] {new Collection("Band 1"), new Collection("Band 2")};
            // The sample's dates use the current time, so the date fields preview with a real
            // value.
            _example.DateCreated = TimeUtils.GetCurrentTimeAsMillis();
            _example.LastModified = _example.DateCreated;
            _example.MidiCommands.Add(new MidiCommand("", -1, 0, 0, 0, 64, 0, 3, 0, true, false, true, true, true, "", ""));
            _example.SongId = 5;
            // Cleared only once the sample is complete and before Generate and ShowExample, which
            // would otherwise produce no output.
            _initializing = false;

            _midiFormatter = new MidiFormatter(false);

            Generate();
            ShowExample();
        }

        /// <summary>
        /// Applies an edited custom format when the text box loses focus, but only while custom
        /// format mode is on.
        /// </summary>
        void tbFormat_LostFocus(object sender, RoutedEventArgs e) {
            if (cbFormat.IsChecked == true) {
                Generate();
            }
        }

        /// <summary>
        /// Rebuilds tbList from the current selections. cbFrom index 0 means the whole library, 1 a
        /// setlist and anything higher a collection, with cbSetlist choosing which one.
        /// </summary>
        void Generate() {
            if (_initializing) return;
            try {
                List<Song> songs;
                SongGroup group = null;
                if (cbFrom.SelectedIndex == 0) {
                    songs = _ldm.Songs;
                }
                else if (cbFrom.SelectedIndex == 1) {
                    group = _ldm.Setlists[cbSetlist.SelectedIndex];
                    songs = group.Songs;
                }
                else {
                    group = _ldm.Collections[cbSetlist.SelectedIndex];
                    songs = group.Songs;
                }

                // At sort index 15 with a group selected, ordering follows cbSortSetlist: 0 keeps
                // the group's own order, while 1 to 3 call SortAlpha, SortDateCreated or
                // SortLastModified on the group and read the result from SortedList.
                if (group != null && cbSort.SelectedIndex == 15) {
                    if (cbSortSetlist.SelectedIndex == 0) {
                        // sort by default, do nothing
                    }
                    else if (cbSortSetlist.SelectedIndex == 1) {
                        group.SortAlpha(MobileSheetsCommonApp.Instance.TitleFormatter);
                        songs = group.SortedList;
                    }
                    else if (cbSortSetlist.SelectedIndex == 2) {
                        group.SortDateCreated(MobileSheetsCommonApp.Instance.TitleFormatter);
                        songs = group.SortedList;
                    }
                    else if (cbSortSetlist.SelectedIndex == 3) {
                        group.SortLastModified(MobileSheetsCommonApp.Instance.TitleFormatter);
                        songs = group.SortedList;
                    }
                }
                else if (group != null && cbSort.SelectedIndex == 0) {
                    // save order
                    bool order = group.Ascending;

                    // sort alpha
                    group.Ascending = cbAscending.IsChecked == true;
                    // Sort index 0 on a group uses the group's SortAlpha with cbAscending's
                    // direction; the group's own Ascending value is saved before and put back
                    // after, so its stored setting is unchanged.
                    group.SortAlpha(MobileSheetsCommonApp.Instance.TitleFormatter);

                    // restore order
                    group.Ascending = order;
                    songs = group.SortedList;
                }
                else {
                    // Every other case, including the whole library, goes through Sort and
                    // CompareSongs.
                    songs = Sort(songs);
                }

                // MIDI output needs song table values loaded. Songs not yet initialized are loaded
                // inside one transaction, begun only at the first such song and ended after the
                // loop; if all are initialized no transaction is opened.
                if (cbMidiCommands.IsChecked == true || (cbFormat.IsChecked == true && tbFormat.Text.Contains("MIDI Commands"))) {
                    bool transactionStarted = false;
                    // This uses the application's shared data manager rather than _ldm.
                    var ldm = MobileSheetsCommonApp.Instance.Ldm;
                    foreach (var song in songs) {
                        if (!song.TableValuesInitialized) {
                            if (!transactionStarted) {
                                transactionStarted = true;
                                ldm.BeginTransaction();
                            }
                            ldm.InitializeSong(song, true);
                        }
                    }
                    if (transactionStarted) {
                        ldm.EndTransaction(true);
                    }
                }

                // Initial capacity guesses about ten characters per song; the builder grows as
                // needed. Each song becomes one line.
                var sb = new StringBuilder(songs.Count * 10);
                foreach (var song in songs) {
                    sb.AppendLine(GetSongText(song));
                }
                tbList.Text = sb.ToString();
            }
            catch (Exception) {
                // Any exception while building, such as from an out-of-range selection, leaves
                // tbList as it was and shows this message.
                MessageBox.Show(this, "Unable to generate list. Selection may have been out of range.", "Error Generating List");
            }
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e) {
            Close();
        }

        /// <summary>
        /// Takes the chosen group's stored SortBy as the group sort and regenerates. Setting
        /// cbSortSetlist.SelectedIndex raises cbSortSetlist_SelectionChanged when the index
        /// changes, which calls Generate as well.
        /// </summary>
        private void cbSetlist_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            if (_initializing) return;
            cbSortSetlist.Visibility = cbSortSetlist.SelectedIndex >= 0 ? Visibility.Visible : Visibility.Collapsed;
            if (cbSetlist.SelectedIndex >= 0) {
                if (cbFrom.SelectedIndex == 1) {
                    cbSortSetlist.SelectedIndex = _ldm.Setlists[cbSetlist.SelectedIndex].SortBy;
                }
                else {
                    cbSortSetlist.SelectedIndex = _ldm.Collections[cbSetlist.SelectedIndex].SortBy;
                }
                Generate();
            }
        }

        /// <summary>
        /// Switches the source between library, setlists and collections. The sort combo box keeps
        /// at most one trailing item beyond _sortMax; it is removed and replaced by Setlist or
        /// Collection, or just removed for the library.
        /// </summary>
        private void cbFrom_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            if (_initializing) return;
            // Cleared first so an old list is not shown while no group is selected.
            tbList.Clear();
            cbSetlist.IsEnabled = cbFrom.SelectedIndex >= 1;
            if (cbFrom.SelectedIndex == 1) {
                if (cbSort.Items.Count > _sortMax) {
                    cbSort.Items.RemoveAt(cbSort.Items.Count-1);
                }
                cbSort.Items.Add(new ComboBoxItem () { Content = "Setlist" });
                // Selecting the new item with _initializing set keeps cbSort_SelectionChanged from
                // casting index _sortMax to _sort and from generating before cbSetlist is
                // refilled.
                _initializing = true;
                cbSort.SelectedIndex = _sortMax; // setlist
                _initializing = false;
                // Clearing cbSetlist drops its selection, so the list below is regenerated only
                // once the user picks a setlist.
                cbSetlist.Items.Clear();
                foreach (var setlist in _ldm.Setlists) {
                    cbSetlist.Items.Add(setlist.Name);
                }
            }
            else if (cbFrom.SelectedIndex > 1) {
                if (cbSort.Items.Count > _sortMax) {
                    cbSort.Items.RemoveAt(cbSort.Items.Count-1);
                }
                cbSort.Items.Add(new ComboBoxItem() { Content = "Collection" });
                _initializing = true;
                cbSort.SelectedIndex = _sortMax; // collection
                _initializing = false;
                cbSetlist.Items.Clear();
                foreach (var collection in _ldm.Collections) {
                    cbSetlist.Items.Add(collection.Name);
                }
            }
            else {
                if (cbSort.SelectedIndex > _sortMax) {
                    _initializing = true;
                    cbSort.SelectedIndex = 0;
                    _initializing = false;
                }
                if (cbSort.Items.Count > _sortMax) {
                    cbSort.Items.RemoveAt(cbSort.Items.Count-1);
                }
                cbSetlist.Items.Clear();
            }
            if (cbSortSetlist != null) {
                cbSortSetlist.Visibility = cbFrom.SelectedIndex >= 1 && cbSetlist.SelectedIndex >= 0 ? Visibility.Visible : Visibility.Collapsed;
            }
            // Library lists regenerate immediately; group lists wait for a group selection.
            if (cbFrom.SelectedIndex == 0 || cbSetlist.SelectedIndex >= 0) {
                Generate();
            }
        }

        /// <summary>
        /// Copies the whole list to the clipboard through the text box, then clears the selection
        /// again.
        /// </summary>
        private void copyButton_Click(object sender, RoutedEventArgs e) {
            tbList.SelectAll();
            tbList.Copy();
            tbList.SelectionLength = 0;
        }

        /// <summary>
        /// Renders one song as a line. In custom format mode the text is split on '[' and ']' with
        /// empty pieces dropped; each piece matching a keyword after trimming becomes that field,
        /// any other piece is copied as it stands. For "[Title] - [Artists]" the sample gives "Let
        /// It Be - The Beatles". Brackets only separate, so unbracketed text matching a keyword,
        /// such as "Title", is replaced too.
        /// </summary>
        string GetSongText(Song song) {
            if (_initializing) return "";
            var sb = new StringBuilder(100);
            try {
                if (cbFormat.IsChecked == true) {
                    string[] fields = tbFormat.Text.Split(new [] {'[', ']'}, StringSplitOptions.RemoveEmptyEntries);
                    foreach (var str in fields) {
                        FormatField field;
                        if (_formatMap.TryGetValue(str.Trim(), out field)) {
                            switch (field) {
                                case FormatField.Title:
                                    sb.Append(song.Title);
                                    break;
                                case FormatField.Artists:
                                    sb.Append(song.ArtistsStr);
                                    break;
                                case FormatField.Genres:
                                    sb.Append(song.GenresStr);
                                    break;
                                case FormatField.Albums:
                                    sb.Append(song.AlbumsStr);
                                    break;
                                case FormatField.Difficulty:
                                    // A zero difficulty prints " None", leading space included.
                                    sb.Append(song.Difficulty == 0 ? " None" : song.Difficulty.ToString());
                                    break;
                                case FormatField.Keys:
                                    sb.Append(song.KeysStr);
                                    break;
                                case FormatField.Composers:
                                    sb.Append(song.ComposersStr);
                                    break;
                                case FormatField.SourceTypes:
                                    sb.Append(song.SourceTypesStr);
                                    break;
                                case FormatField.CustomGroups:
                                    sb.Append(song.CustomGroupsStr);
                                    break;
                                case FormatField.Signatures:
                                    sb.Append(song.SignaturesStr);
                                    break;
                                case FormatField.Years:
                                    sb.Append(song.YearsStr);
                                    break;
                                case FormatField.Custom:
                                    sb.Append(song.Custom);
                                    break;
                                case FormatField.Custom2:
                                    sb.Append(song.Custom2);
                                    break;
                                case FormatField.Rating:
                                    sb.Append(song.Rating);
                                    break;
                                case FormatField.Tempos:
                                    sb.Append(song.TemposStr);
                                    break;
                                case FormatField.Files:
                                    // Custom format mode prints FileString, while checkbox mode
                                    // uses GetSongFiles for library songs.
                                    sb.Append(song.FileString);
                                    break;
                                case FormatField.Collections:
                                    sb.Append(song.CollectionsStr);
                                    break;
                                case FormatField.DateCreated:
                                    sb.Append(song.DateCreatedStr);
                                    break;
                                case FormatField.LastModified:
                                    sb.Append(song.LastModifiedStr);
                                    break;
                                case FormatField.MidiCommands:
                                    sb.Append(GetMidiString(song));
                                    break;
                                case FormatField.SongId:
                                    sb.Append(song.SongId);
                                    break;
                            }
                        }
                        else {
                            sb.Append(str);
                        }
                    }
                }
                else {
                    // Checkbox mode joins the checked fields with ", ", adding the separator only
                    // once something is already written, so the first field never gets a leading
                    // comma.
                    if (cbTitle.IsChecked == true) {
                        sb.Append(song.Title);
                    }
                    if (cbArtist.IsChecked == true) {
                        if (sb.Length > 0) sb.Append(", ");
                        sb.Append(song.ArtistsStr);
                    }
                    if (cbGenre.IsChecked == true) {
                        if (sb.Length > 0) sb.Append(", ");
                        sb.Append(song.GenresStr);
                    }
                    if (cbAlbum.IsChecked == true) {
                        if (sb.Length > 0) sb.Append(", ");
                        sb.Append(song.AlbumsStr);
                    }
                    if (cbDifficulty.IsChecked == true) {
                        if (sb.Length > 0) sb.Append(", ");
                        sb.Append(song.Difficulty == 0 ? " None" : song.Difficulty.ToString());
                    }
                    if (cbKey.IsChecked == true) {
                        if (sb.Length > 0) sb.Append(", ");
                        sb.Append(song.KeysStr);
                    }
                    if (cbComposers.IsChecked == true) {
                        if (sb.Length > 0) sb.Append(", ");
                        sb.Append(song.ComposersStr);
                    }
                    if (cbSourceTypes.IsChecked == true) {
                        if (sb.Length > 0) sb.Append(", ");
                        sb.Append(song.SourceTypesStr);
                    }
                    if (cbCustomGroups.IsChecked == true) {
                        if (sb.Length > 0) sb.Append(", ");
                        sb.Append(song.CustomGroupsStr);
                    }
                    if (cbSignatures.IsChecked == true) {
                        if (sb.Length > 0) sb.Append(", ");
                        sb.Append(song.SignaturesStr);
                    }
                    if (cbYear.IsChecked == true) {
                        if (sb.Length > 0) sb.Append(", ");
                        sb.Append(song.YearsStr);
                    }
                    // Custom and Custom2 are skipped when empty, so no blank entry or doubled
                    // comma appears.
                    if (cbCustom.IsChecked == true && song.Custom.Length > 0) {
                        if (sb.Length > 0) sb.Append(", ");
                        sb.Append(song.Custom);
                    }
                    if (cbCustom2.IsChecked == true && song.Custom2.Length > 0) {
                        if (sb.Length > 0) sb.Append(", ");
                        sb.Append(song.Custom2);
                    }
                    if (cbRating.IsChecked == true) {
                        if (sb.Length > 0) sb.Append(", ");
                        sb.Append(song.Rating);
                    }
                    if (cbTempos.IsChecked == true) {
                        if (sb.Length > 0) sb.Append(", ");
                        sb.Append(song.TemposStr);
                    }
                    if (cbFiles.IsChecked == true) {
                        // The sample song shows its FileString; library songs list file names
                        // through GetSongFiles, and an empty result adds nothing.
                        string strFiles = song == _example ? song.FileString : GetSongFiles(song);
                        if (strFiles.Length > 0) {
                            if (sb.Length > 0) sb.Append(", ");
                            sb.Append(strFiles);
                        }
                    }
                    if (cbCollections.IsChecked == true) {
                        if (sb.Length > 0) sb.Append(", ");
                        sb.Append(song.CollectionsStr);
                    }
                    if (cbDateCreated.IsChecked == true) {
                        if (sb.Length > 0) sb.Append(", ");
                        sb.Append(song.DateCreatedStr);
                    }
                    if (cbLastModified.IsChecked == true) {
                        if (sb.Length > 0) sb.Append(", ");
                        sb.Append(song.LastModifiedStr);
                    }
                    if (cbMidiCommands.IsChecked == true) {
                        if (sb.Length > 0) sb.Append(", ");
                        sb.Append(GetMidiString(song));
                    }
                    if (cbSongId.IsChecked == true) {
                        if (sb.Length > 0) sb.Append(", ");
                        sb.Append(song.SongId);
                    }
                }
                // If nothing was produced, for example with no boxes checked or a format whose
                // fields are all empty, the line falls back to the title.
                if (sb.Length == 0) {
                    sb.Append(song.Title);
                }
            }
            catch (Exception) {
                // Any exception replaces the whole line with this message instead of stopping the
                // list.
                sb.Clear();
                sb.Append("Error with format string");
            }
            return sb.ToString();
        }

        /// <summary>
        /// Joins the names of all of the song's files with ", "; a song with no files gives an
        /// empty string.
        /// </summary>
        private string GetSongFiles(Song song) {
            var sb = new StringBuilder(song.Files.Count * 50);
            bool first = true;
            foreach (var songFile in song.Files) {
                if (!first) {
                    sb.Append(", ");
                }
                else {
                    first = false;
                }
                sb.Append(songFile.Name);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Renders the sample song into the preview box, and does nothing while tbExample is null.
        /// </summary>
        void ShowExample() {
            if (tbExample != null) {
                tbExample.Text = GetSongText(_example);
            }
        }

        /// <summary>
        /// Lists the custom format keywords; each matches a key of _formatMap, and the alias
        /// "Books" is accepted though not listed.
        /// </summary>
        private void btnHelp_Click(object sender, RoutedEventArgs e) {
            MessageBox.Show(this,
                "The custom format field lets you generate the output however you want. The following keywords are recognized for song metadata:" +
                "\r\n\r\n[Title] - Outputs the title" +
                "\r\n[Artists] - Outputs the artist" +
                "\r\n[Genres] - Outputs the genre" +
                "\r\n[Albums] - Outputs the album" +
                "\r\n[Difficulty] - Outputs the difficulty" +
                "\r\n[Keys] - Outputs the key" +
                "\r\n[Composers] - Outputs the composers" +
                "\r\n[SourceTypes] - Outputs the source types" +
                "\r\n[Custom Groups] - Outputs the custom groups" +
                "\r\n[Signatures] - Outputs the signatures" +
                "\r\n[Years] - Outputs the years" +
                "\r\n[Custom] - Outputs the custom field value" +
                "\r\n[Custom2] - Outputs the custom 2 field value" +
                "\r\n[Rating] - Outputs the rating" +
                "\r\n[Tempos] - Outputs the tempos" +
                "\r\n[Files] - Outputs the list of song files" +
                "\r\n[Collections] - Outputs the collections" +
                "\r\n[Date Created] - Outputs the creation date of the song" +
                "\r\n[Date Modified] - Outputs the date the song was last modified" +
                "\r\n[MIDI Commands] - Outputs the MIDI commands of the song" +
                "\r\n" +
                "\r\n[Song ID] - Outputs the song ID field" +
                "\r\n\r\nPress enter after changing the format string (or click on another control) to have it take effect immediately.",
                "Custom Format Help", MessageBoxButton.OK, MessageBoxImage.Question);
        }

        /// <summary>
        /// Each field checkbox handler refreshes the preview and then the list, so both reflect the
        /// new field choice.
        /// </summary>
        private void cbKey_Checked(object sender, RoutedEventArgs e) {
            ShowExample();
            Generate();
        }

        private void cbGenre_Checked(object sender, RoutedEventArgs e) {
            ShowExample();
            Generate();
        }

        private void cbArtist_Checked(object sender, RoutedEventArgs e) {
            ShowExample();
            Generate();
        }

        private void cbDifficulty_Checked(object sender, RoutedEventArgs e) {
            ShowExample();
            Generate();
        }

        private void cbTitle_Checked(object sender, RoutedEventArgs e) {
            ShowExample();
            Generate();
        }

        private void cbAlbum_Checked(object sender, RoutedEventArgs e) {
            ShowExample();
            Generate();
        }

        private void cbCustom_Checked(object sender, RoutedEventArgs e) {
            ShowExample();
            Generate();
        }

        private void cbCustom2_Checked(object sender, RoutedEventArgs e) {
            ShowExample();
            Generate();
        }

        /// <summary>
        /// The field checkboxes are enabled only while cbFormat is unchecked, since custom format
        /// mode does not read them.
        /// </summary>
        private void cbFormat_Checked(object sender, RoutedEventArgs e) {
            bool useCustom = cbFormat.IsChecked == false;
            cbTitle.IsEnabled = useCustom;
            cbArtist.IsEnabled = useCustom;
            cbGenre.IsEnabled = useCustom;
            cbAlbum.IsEnabled = useCustom;
            cbDifficulty.IsEnabled = useCustom;
            cbKey.IsEnabled = useCustom;
            cbComposers.IsEnabled = useCustom;
            cbSourceTypes.IsEnabled = useCustom;
            cbCustomGroups.IsEnabled = useCustom;
            cbSignatures.IsEnabled = useCustom;
            cbYear.IsEnabled = useCustom;
            cbCustom.IsEnabled = useCustom;
            cbCustom2.IsEnabled = useCustom;
            cbRating.IsEnabled = useCustom;
            cbTempos.IsEnabled = useCustom;
            cbFiles.IsEnabled = useCustom;
            cbCollections.IsEnabled = useCustom;
            cbDateCreated.IsEnabled = useCustom;
            cbLastModified.IsEnabled = useCustom;
            cbMidiCommands.IsEnabled = useCustom;
            cbSongId.IsEnabled = useCustom;
            ShowExample();
            Generate();
        }

        /// <summary>
        /// Typing updates only the preview; the list is rebuilt only on Return or loss of focus.
        /// </summary>
        private void tbFormat_TextChanged(object sender, TextChangedEventArgs e) {
            ShowExample();
        }

        /// <summary>
        /// Return applies the format to both the preview and the full list.
        /// </summary>
        private void tbFormat_PreviewKeyUp(object sender, KeyEventArgs e) {
            if (e.Key == System.Windows.Input.Key.Return) {
                ShowExample();
                Generate();
            }
        }

        /// <summary>
        /// Index -1, seen when the selection is cleared, is ignored; otherwise the index becomes
        /// _sort directly.
        /// </summary>
        private void cbSort_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            if (_initializing) return;
            if (cbSort.SelectedIndex >= 0) {
                _sort = (FormatField)cbSort.SelectedIndex;
                Generate();
            }
        }

        /// <summary>
        /// Stores the new direction for CompareSongs; the group title sort in Generate reads
        /// cbAscending itself.
        /// </summary>
        private void cbAscending_Checked(object sender, RoutedEventArgs e) {
            _ascending = cbAscending.IsChecked == true;
            Generate();
        }

        /// <summary>
        /// Files, Rating and Tempos also handle Unchecked with the same refresh.
        /// </summary>
        private void cbFiles_Checked(object sender, RoutedEventArgs e) {
            ShowExample();
            Generate();
        }

        private void cbFiles_Unchecked(object sender, RoutedEventArgs e) {
            ShowExample();
            Generate();
        }

        private void cbYear_Checked(object sender, RoutedEventArgs e) {
            ShowExample();
            Generate();
        }

        private void cbComposers_Checked(object sender, RoutedEventArgs e) {
            ShowExample();
            Generate();
        }

        private void cbSourceTypes_Checked(object sender, RoutedEventArgs e) {
            ShowExample();
            Generate();
        }

        private void cbSignatures_Checked(object sender, RoutedEventArgs e) {
            ShowExample();
            Generate();
        }

        private void cbRating_Checked(object sender, RoutedEventArgs e) {
            ShowExample();
            Generate();
        }

        private void cbRating_Unchecked(object sender, RoutedEventArgs e) {
            ShowExample();
            Generate();
        }

        private void cbTempos_Unchecked(object sender, RoutedEventArgs e) {
            ShowExample();
            Generate();
        }

        private void cbTempos_Checked(object sender, RoutedEventArgs e) {
            ShowExample();
            Generate();
        }

        /// <summary>
        /// Has no check of its own and relies on the _initializing check inside Generate.
        /// </summary>
        private void cbSortSetlist_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            Generate();
        }

        private void cbCollections_Checked(object sender, RoutedEventArgs e) {
            ShowExample();
            Generate();
        }

        private void cbDateCreated_Checked(object sender, RoutedEventArgs e) {
            ShowExample();
            Generate();
        }

        private void cbLastModified_Checked(object sender, RoutedEventArgs e) {
            ShowExample();
            Generate();
        }

        private void cbMidiCommands_Checked(object sender, RoutedEventArgs e) {
            ShowExample();
            Generate();
        }

        private void cbSongId_Checked(object sender, RoutedEventArgs e) {
            ShowExample();
            Generate();
        }
    }
}
