/*
 * A dialog that gathers import settings and song group assignments for a list of file paths. The
 * crop, title type and duplicate behavior options are read from the "import_settings" preference
 * document when the dialog is built. They are written back from the controls whenever the window
 * closes, whether or not OK was pressed. Group input boxes are wired to a GroupListManager on
 * load. Pressing OK copies the control values into fields and collects the chosen groups into
 * Groups, which the caller reads through the public properties after ShowDialog.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using SelbeVel;
using System.Windows.Controls;
using Utility;

namespace MobileSheetsCompanion {
    /// <summary>
    /// Interaction logic for ImportDialog.xaml
    /// </summary>
    public partial class ImportDialog : Window{
        public const int DUPLICATE_BEHAVIOR_NEW = 0;
        public const int DUPLICATE_BEHAVIOR_IGNORE = 1;

        private List<string> _paths;
        private bool _autoCrop = true;
        private PreferenceDocument _doc;
        private int _titleType;
        private int _duplicateBehavior;
        private GroupListManager _listManager;
        private GroupAddList _groups = new GroupAddList();
        private ConnectionHandler _handler;

        public ImportDialog() {
            // Parameterless constructor required for design-time rendering
            InitializeComponent();
        }

        public ImportDialog(List<string> paths, ConnectionHandler handler) {
            InitializeComponent();
            
            _handler = handler;
            _paths = paths;
            _doc = new PreferenceDocument("import_settings");
            
            // If the preferences cannot be opened, the field defaults stay: crop on, title type 0
            // and DUPLICATE_BEHAVIOR_NEW.
            if(_doc.Open(true)) {
                _autoCrop = _doc.GetBoolean("AutoCrop", _autoCrop);
                _titleType = _doc.GetInt("TitleType", _titleType);
                _duplicateBehavior = _doc.GetInt("DuplicateBehavior", DUPLICATE_BEHAVIOR_NEW);
            }
            
            lbFiles.ItemsSource = _paths;

            // The first callback receives a group and sends the connector's cached commands. The
            // lyricist and composer callbacks are empty local functions.
            _listManager = new GroupListManager((SongGroup group) => {
                    _handler.Connector.SendCachedCommands(null, true);
                },
                emptyLyricist,
                emptyComposer,
                this
            );

            void emptyLyricist() {
            }

            void emptyComposer() {
            }
        }

        private void Window_Closing(object sender, CancelEventArgs e) {
            _doc = new PreferenceDocument("import_settings");
            
            if (_doc.Open(true)) {
                // IsChecked is a bool?, so it is stored as bool?. The title and duplicate behavior
                // values are stored as combo box indexes, and those indexes are what the
                // constructor reads back.
                _doc.PutValue<bool?>("AutoCrop", cbCrop.IsChecked);
                _doc.PutValue<int>("TitleType", cbTitle.SelectedIndex);
                _doc.PutValue<int>("DuplicateBehavior", cbDupBehavior.SelectedIndex);
                _doc.Commit();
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

            // The custom group label is replaced only when a custom group name is configured.
            if (LibraryConfig.CustomGroupName.Length > 0) {
                lblCustomGroup.Text = LibraryConfig.CustomGroupName + ":";
            }

            cbTitle.SelectedIndex = _titleType;
            cbCrop.IsChecked = _autoCrop;
            cbDupBehavior.SelectedIndex = _duplicateBehavior;
        }

        /*
         * Takes a list of a particular group type and converts it to a
         * a list of strings which is easier to work with.
         */
        protected List<string> CreateList<T>(List<T> list) where T : SongGroup {
            List<string> newList = new List<string>();

            // Each group becomes its ToString() text, in the original order.
            foreach (T group in list) {
                newList.Add(group.ToString());
            }

            return newList;
        }

        private void btnOK_Click(object sender, RoutedEventArgs e) {
            _titleType = cbTitle.SelectedIndex;
            _autoCrop = cbCrop.IsChecked == true;
            _duplicateBehavior = cbDupBehavior.SelectedIndex;

            // GenerateItems runs before SetGroups so that Groups holds what was entered in the
            // input boxes.
            _listManager.GenerateItems();
            _groups.SetGroups(_listManager);

            DialogResult = true;
        }

        public void HideTopComponents() {
            cbCrop.Visibility = Visibility.Collapsed;
            cbTitle.Visibility = Visibility.Collapsed;
            label1.Visibility = Visibility.Collapsed;
            label2.Visibility = Visibility.Collapsed;
            cbDupBehavior.Visibility = Visibility.Collapsed;

            // Moves groupBox4 up by 99 units to fill the space left by the hidden controls.
            int offset = 99;
            Offset(groupBox4, offset);
        }

        protected static void Offset(FrameworkElement element, double offset) {
            // Only the top margin changes, so a positive offset moves the element up.
            element.Margin = new Thickness(element.Margin.Left, element.Margin.Top-offset, element.Margin.Right, element.Margin.Bottom);
        }

        public List<string> Paths {
            get { return _paths; }
        }

        public int TitleType {
            get { return _titleType; }
        }

        public bool AutoCrop {
            get { return _autoCrop; }
        }

        public int DuplicateBehavior {
            get { return _duplicateBehavior; }
        }

        public GroupAddList Groups {
            get { return _groups; }
        }
    }
}
