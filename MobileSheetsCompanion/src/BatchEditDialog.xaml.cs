using System.Collections.Generic;
using System.Windows;
using SelbeVel;

namespace MobileSheetsCompanion {
    /// <summary>
    /// Sets fields and groups of several songs at once. Only the checked fields and group kinds
    /// change; ShowDialog returns true once the songs were written and their changes sent to the
    /// tablet.
    /// </summary>
    public partial class BatchEditDialog : Window{
        private ConnectionHandler _handler;
        private List<Song> _songs;
        private GroupListManager _listManager;
        private GroupAddList _groups = new GroupAddList();

        public BatchEditDialog(ConnectionHandler handler, List<Song> songs) {
            InitializeComponent();

            _handler = handler;
            _songs = songs;
            // The XAML text carries a {0} placeholder that receives the number of songs.
            msg.Text = string.Format(msg.Text, _songs.Count);

            // Groups created for new names are queued like every other write and go to the tablet
            // with the songs on OK, so nothing is sent on creation.
            _listManager = new GroupListManager(null, emptyLyricist, emptyComposer, this);

            void emptyLyricist() {
            }

            void emptyComposer() {
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e) {
            // Set up inputbox grouping
            _listManager.InputBoxArtists = new MultiInputBox(cbArtists);
            _listManager.InputBoxComposers = new MultiInputBox(cbComposers);
            _listManager.InputBoxAlbums = new MultiInputBox(cbAlbums);
            _listManager.InputBoxGenres = new MultiInputBox(cbGenres);
            _listManager.InputBoxSourceTypes = new MultiInputBox(cbSources);
            _listManager.InputBoxKeys = new MultiInputBox(cbKeys);
            _listManager.InputBoxSignatures = new MultiInputBox(cbSignatures);
            _listManager.InputBoxCustomGroups = new MultiInputBox(cbCustomGroup);
            _listManager.InputBoxSetlists = new MultiInputBox(cbSetlists);
            _listManager.InputBoxCollections = new MultiInputBox(cbCollections);
            _listManager.InputBoxYears = new MultiInputBox(cbYears);

            _listManager.SetupGroupViews();

            // An empty custom group name leaves the default label in place.
            if (LibraryConfig.CustomGroupName.Length > 0) {
                cbSetCustomGroup.Content = LibraryConfig.CustomGroupName + ":";
            }
        }

        private void btnOK_Click(object sender, RoutedEventArgs e) {
            var changes = new BatchEditChanges();
            changes.SetRating = cbSetRating.IsChecked == true;
            changes.Rating = cbRating.SelectedIndex < 0 ? 0 : cbRating.SelectedIndex;
            // The spinner shows the difficulty from 1 as the song editor does; the song keeps it
            // from 0.
            changes.SetDifficulty = cbSetDifficulty.IsChecked == true;
            changes.Difficulty = (upDownDifficulty.Value ?? 1) - 1;
            changes.SetKeywords = cbSetKeywords.IsChecked == true;
            changes.Keywords = tbKeywords.Text;
            changes.SetCustom = cbSetCustom.IsChecked == true;
            changes.Custom = tbCustom.Text;
            changes.SetCustom2 = cbSetCustom2.IsChecked == true;
            changes.Custom2 = tbCustom2.Text;

            // Only the checked inputs are turned into groups, so names typed into an unchecked
            // input create no group.
            _listManager.InputBoxSetlists = CheckedBox(changes, cbSetSetlists.IsChecked, SongGroup.GROUP_TYPE_SETLISTS, _listManager.InputBoxSetlists);
            _listManager.InputBoxCollections = CheckedBox(changes, cbSetCollections.IsChecked, SongGroup.GROUP_TYPE_COLLECTIONS, _listManager.InputBoxCollections);
            _listManager.InputBoxKeys = CheckedBox(changes, cbSetKeys.IsChecked, SongGroup.GROUP_TYPE_KEYS, _listManager.InputBoxKeys);
            _listManager.InputBoxArtists = CheckedBox(changes, cbSetArtists.IsChecked, SongGroup.GROUP_TYPE_ARTISTS, _listManager.InputBoxArtists);
            _listManager.InputBoxComposers = CheckedBox(changes, cbSetComposers.IsChecked, SongGroup.GROUP_TYPE_COMPOSERS, _listManager.InputBoxComposers);
            _listManager.InputBoxGenres = CheckedBox(changes, cbSetGenres.IsChecked, SongGroup.GROUP_TYPE_GENRES, _listManager.InputBoxGenres);
            _listManager.InputBoxAlbums = CheckedBox(changes, cbSetAlbums.IsChecked, SongGroup.GROUP_TYPE_ALBUMS, _listManager.InputBoxAlbums);
            _listManager.InputBoxYears = CheckedBox(changes, cbSetYears.IsChecked, SongGroup.GROUP_TYPE_YEARS, _listManager.InputBoxYears);
            _listManager.InputBoxSourceTypes = CheckedBox(changes, cbSetSources.IsChecked, SongGroup.GROUP_TYPE_SOURCE_TYPES, _listManager.InputBoxSourceTypes);
            _listManager.InputBoxCustomGroups = CheckedBox(changes, cbSetCustomGroup.IsChecked, SongGroup.GROUP_TYPE_CUSTOM_GROUPS, _listManager.InputBoxCustomGroups);
            _listManager.InputBoxSignatures = CheckedBox(changes, cbSetSignatures.IsChecked, SongGroup.GROUP_TYPE_SIGNATURES, _listManager.InputBoxSignatures);

            // Nothing checked means nothing to apply, so the caller has nothing to refresh.
            if (!changes.HasChanges) {
                DialogResult = false;
                return;
            }

            _listManager.GenerateItems();
            _groups.SetGroups(_listManager);
            changes.Groups = _groups;

            if (!changes.Apply(MobileSheetsCommonApp.Instance.Ldm, _songs)) {
                MessageBox.Show(this, SelbeVel.Properties.Resources.DbUpdateFailed);
            }

            // The updates are sent even when some songs failed, since the others were written.
            _handler.SendCachedCommands(new TaskProgress("Transferring song changes", 1, _handler.Owner, true));

            DialogResult = true;
        }

        /// <summary>
        /// Notes a checked group kind and keeps its input; an unchecked kind loses its input, so
        /// GenerateItems leaves its list empty.
        /// </summary>
        private static MultiInputBox CheckedBox(BatchEditChanges changes, bool? isChecked, int groupType, MultiInputBox box) {
            if (isChecked != true) {
                return null;
            }
            changes.GroupTypes.Add(groupType);
            return box;
        }
    }
}
