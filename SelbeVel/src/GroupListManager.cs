using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using System.Windows;

namespace SelbeVel
{
    /// <summary>
    /// The eleven group inputs of the import dialogs and the song editor (setlists, collections,
    /// artists, albums, genres, keys, source types, custom groups, composers, signatures, years).
    /// SetupGroupViews offers each input the existing names of its kind; GenerateItems turns the
    /// chosen names into groups, reusing the library's groups and creating the missing ones, and
    /// leaves them in the eleven lists that GroupAddList.SetGroups reads.
    /// </summary>
    public class GroupListManager
    {
        private readonly Action<SongGroup> _onGroupCreated;
        private readonly Window _owner;
        private readonly bool _hasOwner;
        private LibraryDataManager _ldm;
        private readonly List<string> _failedNames = new List<string>();

        /// <param name="onGroupCreated">Told of each group GenerateItems creates (the dialogs send
        /// it to the tablet).</param>
        /// <param name="onLyricist">Not used; no input here calls it.</param>
        /// <param name="onComposer">Not used; no input here calls it.</param>
        /// <param name="owner">The window that owns the messages shown.</param>
        public GroupListManager(Action<SongGroup> onGroupCreated, Action onLyricist, Action onComposer, Window owner)
        {
            _onGroupCreated = onGroupCreated;
            _owner = owner;
            _hasOwner = owner != null;
            InitLists();
        }

        /// <summary>
        /// A manager over the given library that shows no messages.
        /// </summary>
        public GroupListManager(LibraryDataManager ldm, Action<SongGroup> onGroupCreated)
        {
            _ldm = ldm;
            _onGroupCreated = onGroupCreated;
            InitLists();
        }

        private void InitLists()
        {
            Setlists = new List<Setlist>();
            Collections = new List<Collection>();
            Artists = new List<Artist>();
            Albums = new List<Album>();
            Genres = new List<Genre>();
            Keys = new List<Key>();
            SourceTypes = new List<SourceType>();
            CustomGroups = new List<CustomGroup>();
            Composers = new List<Composer>();
            Signatures = new List<Signature>();
            Years = new List<Year>();
        }

        #region Properties

        /// <summary>
        /// The library the groups come from; the application's library unless one was given.
        /// </summary>
        public LibraryDataManager Ldm
        {
            get { return _ldm ?? MobileSheetsCommonApp.Instance.Ldm; }
            set { _ldm = value; }
        }

        public MultiInputBox InputBoxSetlists { get; set; }
        public MultiInputBox InputBoxCollections { get; set; }
        public MultiInputBox InputBoxArtists { get; set; }
        public MultiInputBox InputBoxAlbums { get; set; }
        public MultiInputBox InputBoxGenres { get; set; }
        public MultiInputBox InputBoxKeys { get; set; }
        public MultiInputBox InputBoxSourceTypes { get; set; }
        public MultiInputBox InputBoxCustomGroups { get; set; }
        public MultiInputBox InputBoxComposers { get; set; }
        public MultiInputBox InputBoxSignatures { get; set; }
        public MultiInputBox InputBoxYears { get; set; }

        // Filled by GenerateItems.
        public List<Setlist> Setlists { get; private set; }
        public List<Collection> Collections { get; private set; }
        public List<Artist> Artists { get; private set; }
        public List<Album> Albums { get; private set; }
        public List<Genre> Genres { get; private set; }
        public List<Key> Keys { get; private set; }
        public List<SourceType> SourceTypes { get; private set; }
        public List<CustomGroup> CustomGroups { get; private set; }
        public List<Composer> Composers { get; private set; }
        public List<Signature> Signatures { get; private set; }
        public List<Year> Years { get; private set; }

        #endregion

        #region Setup

        /// <summary>
        /// Offers each input the names of the library's existing groups of its kind.
        /// </summary>
        public void SetupGroupViews()
        {
            LibraryDataManager ldm = Ldm;
            if (ldm == null)
                return;

            UpdateItems(InputBoxSetlists, ldm.Setlists);
            UpdateItems(InputBoxCollections, ldm.Collections);
            UpdateItems(InputBoxArtists, ldm.Artists);
            UpdateItems(InputBoxAlbums, ldm.Albums);
            UpdateItems(InputBoxGenres, ldm.Genres);
            UpdateItems(InputBoxKeys, ldm.Keys);
            UpdateItems(InputBoxSourceTypes, ldm.SourceTypes);
            UpdateItems(InputBoxCustomGroups, ldm.CustomGroups);
            UpdateItems(InputBoxComposers, ldm.Composers);
            UpdateItems(InputBoxSignatures, ldm.Signatures);
            UpdateItems(InputBoxYears, ldm.Years);
        }

        /// <summary>
        /// The names of the groups, in the library's order.
        /// </summary>
        public static List<string> CreateList<T>(List<T> groups) where T : SongGroup
        {
            List<string> names = new List<string>();
            if (groups != null)
            {
                foreach (T group in groups.ToArray())
                {
                    if (group != null)
                        names.Add(group.ToString());
                }
            }
            return names;
        }

        private static void UpdateItems<T>(MultiInputBox box, List<T> groups) where T : SongGroup
        {
            if (box != null)
                box.UpdateItems(CreateList(groups));
        }

        #endregion

        #region Generate

        /// <summary>
        /// Turns the names chosen in each input into groups: a name matching an existing group
        /// reuses it, any other name creates a group once (onGroupCreated is told) and later
        /// inputs of the same name reuse it. The exact name is looked up first
        /// (LibraryDataManager.FindSongGroup); failing that, a group whose name differs only in
        /// case is reused, as the file importer's lookup (DatabaseManager.FindGroup) does, rather
        /// than making a near duplicate. An input that is not set gives an empty list.
        /// </summary>
        public void GenerateItems()
        {
            _failedNames.Clear();
            LibraryDataManager ldm = Ldm;

            Generate(ldm, InputBoxSetlists, SongGroup.GROUP_TYPE_SETLISTS, ldm?.Setlists, Setlists);
            Generate(ldm, InputBoxCollections, SongGroup.GROUP_TYPE_COLLECTIONS, ldm?.Collections, Collections);
            Generate(ldm, InputBoxArtists, SongGroup.GROUP_TYPE_ARTISTS, ldm?.Artists, Artists);
            Generate(ldm, InputBoxAlbums, SongGroup.GROUP_TYPE_ALBUMS, ldm?.Albums, Albums);
            Generate(ldm, InputBoxGenres, SongGroup.GROUP_TYPE_GENRES, ldm?.Genres, Genres);
            Generate(ldm, InputBoxKeys, SongGroup.GROUP_TYPE_KEYS, ldm?.Keys, Keys);
            Generate(ldm, InputBoxSourceTypes, SongGroup.GROUP_TYPE_SOURCE_TYPES, ldm?.SourceTypes, SourceTypes);
            Generate(ldm, InputBoxCustomGroups, SongGroup.GROUP_TYPE_CUSTOM_GROUPS, ldm?.CustomGroups, CustomGroups);
            Generate(ldm, InputBoxComposers, SongGroup.GROUP_TYPE_COMPOSERS, ldm?.Composers, Composers);
            Generate(ldm, InputBoxSignatures, SongGroup.GROUP_TYPE_SIGNATURES, ldm?.Signatures, Signatures);
            Generate(ldm, InputBoxYears, SongGroup.GROUP_TYPE_YEARS, ldm?.Years, Years);

            if (_failedNames.Count > 0 && _hasOwner)
                ShowFailedNames();
        }

        private void Generate<T>(LibraryDataManager ldm, MultiInputBox box, int groupType, List<T> existing, List<T> result)
            where T : SongGroup
        {
            result.Clear();
            if (ldm == null || box == null)
                return;

            foreach (string value in box.GetValues())
            {
                string name = value == null ? "" : value.Trim();
                if (name.Length == 0)
                    continue;

                T group = FindGroup(ldm, name, groupType, existing);
                if (group == null)
                {
                    group = ldm.AddNewGroup(name, groupType) as T;
                    if (group == null)
                    {
                        _failedNames.Add(name);
                        continue;
                    }
                    if (_onGroupCreated != null)
                        _onGroupCreated(group);
                }

                if (!result.Contains(group))
                    result.Add(group);
            }
        }

        /// <summary>
        /// The library's group of that kind with that name: the exact name first, then the same
        /// name in another case. The second step compares the loaded groups' names instead of
        /// using FindGroup, whose SQL LIKE would also take '%' and '_' in a name as wildcards.
        /// </summary>
        public static T FindGroup<T>(LibraryDataManager ldm, string name, int groupType, List<T> existing)
            where T : SongGroup
        {
            T group = ldm.FindSongGroup(name, groupType) as T;
            if (group != null || existing == null)
                return group;

            foreach (T candidate in existing.ToArray())
            {
                if (candidate != null && string.Equals(candidate.ToString(), name, StringComparison.OrdinalIgnoreCase))
                    return candidate;
            }
            return null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ShowFailedNames()
        {
            StringBuilder message = new StringBuilder();
            foreach (string name in _failedNames)
                message.AppendLine(string.Format(Properties.Resources.FailedAddGroup, name));
            MessageBox.Show(_owner, message.ToString().TrimEnd(), Properties.Resources.DbUpdateFailed,
                            MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        #endregion
    }
}
