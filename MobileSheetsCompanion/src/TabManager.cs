/*
 * Builds and maintains the group tabs shown in the main window's tab control, using eleven fixed
 * tab descriptions, one per kind of library grouping. Initialize must run first. It turns each
 * shared TabResources entry into a TabInfo, loads each tab's saved position and visibility from
 * the "tab_settings" preferences, and then rebuilds the control through PopulateTabControl.
 * PopulateTabControl keeps the visible tabs, sorts them by display index and clears every item
 * after the control's first one. It then hands over to RefreshTabs, which renumbers the tabs and
 * creates or re-adds their pages. WriteTabStates stores positions and visibility back under the
 * same keys.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;

namespace MobileSheetsCompanion
{
    public class TabManager
    {
        /// <summary>
        /// These positions match the order of TAB_RESOURCES and of the _tabs array, so
        /// GetTab(KEYS_INDEX) returns the keys tab.
        /// </summary>
        public const int SETLISTS_INDEX = 0;
        public const int COLLECTIONS_INDEX = 1;
        public const int ARTISTS_INDEX = 2;
        public const int ALBUMS_INDEX = 3;
        public const int GENRES_INDEX = 4;
        public const int COMPOSERS_INDEX = 5;
        public const int SRC_TYPES_INDEX = 6;
        public const int CUSTOM_GROUP_INDEX = 7;
        public const int KEYS_INDEX = 8;
        public const int SIGNATURES_INDEX = 9;
        public const int YEARS_INDEX = 10;

        private static string SETLISTS_TAG = "Setlists";
        private static string ARTISTS_TAG = "Artists";
        private static string ALBUMS_TAG = "Albums";
        private static string GENRES_TAG = "Genres";
        private static string COMPOSERS_TAG = "Composers";
        private static string SRC_TYPES_TAG = "SourceTypes";
        private static string CUSTOM_GROUP_TAG = "CustomGroup";
        private static string KEYS_TAG = "Keys";
        private static string SIGNATURES_TAG = "Signatures";
        private static string COLLECTIONS_TAG = "Collections";
        private static string YEARS_TAG = "Years";

        /// <summary>
        /// This array is static, so every TabManager shares these entries and their data managers.
        /// The first five tabs are visible by default and the last six are hidden.
        /// </summary>
        public static TabResources[] TAB_RESOURCES = new TabResources[] {
            new TabResources("setlists_tab_index", "setlists_tab_visible", SETLISTS_TAG,
            SelbeVel.Properties.Resources.Setlists, new SetlistDataManager(), false, true),
            new TabResources("collections_tab_index", "collections_tab_visible", COLLECTIONS_TAG,
            SelbeVel.Properties.Resources.Collections, new CollectionDataManager(), false, true),
            new TabResources("artists_tab_index", "artists_tab_visible", ARTISTS_TAG,
            SelbeVel.Properties.Resources.Artists, new ArtistDataManager(), false, true),
            new TabResources("albums_tab_index", "albums_tab_visible", ALBUMS_TAG,
            SelbeVel.Properties.Resources.Albums, new AlbumDataManager(), false, true),
            new TabResources("genres_tab_index", "genres_tab_visible", GENRES_TAG,
            SelbeVel.Properties.Resources.Genres, new GenreDataManager(), false, true),
            new TabResources("composers_tab_index", "composers_tab_visible", COMPOSERS_TAG,
            SelbeVel.Properties.Resources.Composers, new ComposerDataManager(), false, false),
            new TabResources("source_types_tab_index", "source_types_tab_visible", SRC_TYPES_TAG,
            SelbeVel.Properties.Resources.SourceTypes, new SourceTypeDataManager(), false, false),
            new TabResources("custom_groups_tab_index", "custom_groups_tab_visible", CUSTOM_GROUP_TAG,
            SelbeVel.Properties.Resources.CustomGroups, new CustomGroupDataManager(), false, false),
            new TabResources("keys_tab_index", "keys_tab_visible", KEYS_TAG,
            SelbeVel.Properties.Resources.Keys, new KeyDataManager(), false, false),
            new TabResources("signatures_tab_index", "signatures_tab_visible", SIGNATURES_TAG,
            SelbeVel.Properties.Resources.Signatures, new SignatureDataManager(), false, false),
            new TabResources("years_tab_index", "years_tab_visible", YEARS_TAG,
            SelbeVel.Properties.Resources.Years, new YearDataManager(), false, false)
        };

        /// <summary>
        /// Holds one entry per TAB_RESOURCES element, in the same order, so its length must stay
        /// equal to that array's length. The entries stay null until Initialize runs.
        /// </summary>
        private TabInfo[] _tabs = new TabInfo[11];
        /// <summary>
        /// Holds the visible tabs sorted by display index. After PopulateTabControl, position n in
        /// this list is item n + 1 in the tab control, because the control's first item is never
        /// removed.
        /// </summary>
        private List<TabInfo> _displayList = new List<TabInfo>();
        private TabControl _tabControl;
        private MainWindow _owner;
        private ConnectionHandler _handler;

        /// <summary>
        /// Returns null for any index outside 0 to YEARS_INDEX. Within that range, it returns null
        /// if Initialize has not run yet.
        /// </summary>
        public TabInfo GetTab(int index)
        {
            if( index < 0 || index > TabManager.YEARS_INDEX)
            {
                return null;
            }
            return _tabs[index];
        }

        public TabInfo[] Tabs
        {
            get { return _tabs; }
        }

        public List<TabInfo> DisplayList
        {
            get { return _displayList; }
        }

        public TabManager(TabControl tabControl)
        {
            _tabControl = tabControl;
        }

        /// <summary>
        /// call this when MainWindow is initialized, 
        /// to create index names... waits until after custom group name is loaded
        /// </summary>
        /// <param name="owner"></param>
        /// <param name="handler"></param>
        public void Initialize(MainWindow owner, ConnectionHandler handler)
        {
            _owner = owner;
            _handler = handler;

            // Initialize with current custom group name
            TAB_RESOURCES[7].Label = SelbeVel.LibraryConfig.CustomGroupName;

            // TabInfo copies the resource label into its names when it is constructed, so the
            // custom group label set just above must be in place before this loop. A later label
            // change does not reach these tabs.
            for (int i = 0; i < _tabs.Length; i++)
            {
                // The index of -1 and the hidden state are placeholders. ReadTabStates overwrites
                // both when the preferences open, and otherwise every tab stays hidden.
                _tabs[i] = new TabInfo(-1, false, TAB_RESOURCES[i]);
            }

            ReadTabStates(_tabs);
            PopulateTabControl();
        }

        public static void ReadTabStates(TabInfo[] tabs)
        {
            Utility.PreferenceDocument doc = new Utility.PreferenceDocument("tab_settings");
            if (doc.Open(true))
            {
                for (int i = 0; i < tabs.Length; i++)
                {
                    TabInfo tab = tabs[i];
                    // When no position has been saved, a tab falls back to its array position. For
                    // example, the genres tab gets 4.
                    tab.DisplayIndex = doc.GetInt(tab.ResInfo.IndexKey, i);
                    tab.Visible = doc.GetBoolean(tab.ResInfo.VisibleKey, tab.ResInfo.VisibleByDefault);
                }
            }
        }

        public static void WriteTabStates(TabInfo[] tabs)
        {
            Utility.PreferenceDocument doc = new Utility.PreferenceDocument("tab_settings");
            if (doc.Open(true))
            {
                for (int i = 0; i < tabs.Length; i++)
                {
                    TabInfo tab = tabs[i];
                    doc.PutValue(tab.ResInfo.IndexKey, tab.DisplayIndex);
                    doc.PutValue(tab.ResInfo.VisibleKey, tab.Visible);
                }
                doc.Commit();
            }
        }

        /// <summary>
        /// Rebuilds the control from scratch. It must be called again after any tab's Visible or
        /// DisplayIndex changes, because RefreshTabs alone does not remove items from the control.
        /// </summary>
        public void PopulateTabControl()
        {
            // clear the display list, populate list with visible tabs
            _displayList.Clear();
            for (int i = 0; i < _tabs.Length; i++)
            {
                if (_tabs[i].Visible)
                {
                    _displayList.Add(_tabs[i]);
                }
            }

            // List.Sort uses the generic CompareTo, so this orders by DisplayIndex and not by
            // name. Two tabs with equal indexes may end up in either order.
            _displayList.Sort();

            // remove every tab except the first one from the tab control
            while (_tabControl.Items.Count > 1)
            {
                // The item at index 0 is kept, and every group tab is appended after it.
                _tabControl.Items.RemoveAt(1);
            }

            ViewUtils.Reset();

            RefreshTabs();
        }

        /// <summary>
        /// Appends pages to the control without removing any first, so it relies on
        /// PopulateTabControl having cleared the items beforehand.
        /// </summary>
        public void RefreshTabs()
        {
            int displayIndex = 0;
            foreach (TabInfo info in _displayList)
            {
                // Renumbers the tabs consecutively in their sorted order, closing any gaps. For
                // example, visible tabs saved at 2, 5 and 9 become 0, 1 and 2, and WriteTabStates
                // would then save those new values.
                info.DisplayIndex = displayIndex++;
                if (info.Visible)
                {
                    // A page is created the first time a tab is shown and then reused. A tab that
                    // is hidden and later shown again gets its cached TabItem back and only
                    // refreshes its groups.
                    if (info.Tab == null)
                    {
                        System.Windows.Controls.TabItem item = new System.Windows.Controls.TabItem();
                        item.Header = info.DisplayName;
                        info.Tab = new GroupControl();
                        info.TabItem = item;
                        _tabControl.Items.Add(item);
                        item.Content = info.Tab;
                        info.Tab.Initialize(_owner, _handler, info.ResInfo.DataManager);
                    }
                    else
                    {
                        _tabControl.Items.Add(info.TabItem);
                        info.Tab.RefreshGroups();
                    }
                }
            }
        }
    }

    public class TabResources
    {
        private string _indexKey;
        private string _visibleKey;
        private string _tag;
        private string _label;
        private bool _showInEditor;
        /// <summary>
        /// The constructor always overwrites this initial value.
        /// </summary>
        private bool _visibleByDefault = true;
        private GroupDataManager _dataManager;

        public TabResources(string index, string visible, string tag, string label, GroupDataManager dataManager, bool showInEditor, bool visibleByDefault)
        {
            _indexKey = index;
            _visibleKey = visible;
            _tag = tag;
            _label = label;
            _dataManager = dataManager;
            _showInEditor = showInEditor;
            _visibleByDefault = visibleByDefault;
        }

        public string IndexKey
        {
            get { return _indexKey; }
        }

        public string VisibleKey
        {
            get { return _visibleKey; }
        }

        public string Tag
        {
            get { return _tag; }
        }

        public string Label
        {
            get { return _label; }
            set { _label = value; }
        }

        public GroupDataManager DataManager
        {
            get { return _dataManager; }
        }

        public bool ShowInEditor
        {
            get { return _showInEditor; }
        }

        public bool VisibleByDefault
        {
            get { return _visibleByDefault; }
        }
    }


    /// <summary>
    /// The two comparisons order differently. The generic CompareTo orders by DisplayIndex, while
    /// the non-generic CompareTo orders by the display name's text.
    /// </summary>
    public class TabInfo : IComparable<TabInfo>, IComparable
    {
        private int _displayIndex = -1;
        private bool _visible;
        private TabResources _resInfo;
        private string _baseName;
        private string _displayName;
        private GroupControl _tab;
        private TabItem _tabItem;

        public TabInfo(int index, bool visible, TabResources resourceInfo)
        {
            _displayIndex = index;
            _visible = visible;
            _resInfo = resourceInfo;
            // Both names are copied from the resource label once, here, and do not follow later
            // changes to ResInfo.Label.
            _baseName = _resInfo.Label;
            _displayName = _baseName;
        }

        /// <summary>
        /// A lower display index sorts first, and equal indexes compare as 0.
        /// </summary>
        public int CompareTo(TabInfo another)
        {
            if (_displayIndex > another._displayIndex)
            {
                return 1;
            }
            else if (_displayIndex < another._displayIndex)
            {
                return -1;
            }
            return 0;
        }

        public int DisplayIndex
        {
            get
            {
                return _displayIndex;
            }
            set
            {
                _displayIndex = value;
            }
        }

        public bool Visible
        {
            get
            {
                return _visible;
            }
            set
            {
                _visible = value;
            }
        }

        public TabResources ResInfo
        {
            get
            {
                return _resInfo;
            }
            set
            {
                _resInfo = value;
            }
        }

        public string BaseName
        {
            get
            {
                return _baseName;
            }
            set
            {
                _baseName = value;
            }
        }

        public string DisplayName
        {
            get
            {
                return _displayName;
            }
            set
            {
                _displayName = value;
            }
        }

        public GroupControl Tab
        {
            get
            {
                return _tab;
            }
            set
            {
                _tab = value;
            }
        }

        public TabItem TabItem
        {
            get
            {
                return _tabItem;
            }
            set
            {
                _tabItem = value;
            }
        }

        public override string ToString()
        {
            return _displayName;
        }

        /// <summary>
        /// A null argument returns -1, so a tab sorts before null. Any other object is compared
        /// through its ToString text, which for a TabInfo is its display name, using the
        /// culture-sensitive string comparison.
        /// </summary>
        public int CompareTo(object obj)
        {
            if( obj == null)
            {
                return -1;
            }

            return _displayName.CompareTo(obj.ToString());
        }
    }
}
