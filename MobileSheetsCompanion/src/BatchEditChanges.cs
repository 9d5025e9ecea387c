using SelbeVel;
using System.Collections.Generic;

namespace MobileSheetsCompanion
{
    /// <summary>
    /// The values BatchEditDialog sets on several songs at once. Only the fields whose Set flag is
    /// true and the group kinds listed in GroupTypes change; every other field and group of each
    /// song keeps its own value. Apply writes the songs the way SongManager commits an edited
    /// song, and touches no window, so it also runs where no window can be shown.
    /// </summary>
    public class BatchEditChanges
    {
        public BatchEditChanges()
        {
            GroupTypes = new HashSet<int>();
            Groups = new GroupAddList();
            Keywords = "";
            Custom = "";
            Custom2 = "";
        }

        public bool SetRating { get; set; }
        public int Rating { get; set; }

        public bool SetDifficulty { get; set; }
        public int Difficulty { get; set; }

        public bool SetKeywords { get; set; }
        public string Keywords { get; set; }

        public bool SetCustom { get; set; }
        public string Custom { get; set; }

        public bool SetCustom2 { get; set; }
        public string Custom2 { get; set; }

        /// <summary>
        /// The group kinds (SongGroup.GROUP_TYPE_*) whose groups are replaced by the ones in
        /// Groups; an empty list in Groups removes the songs from every group of that kind.
        /// </summary>
        public HashSet<int> GroupTypes { get; private set; }

        /// <summary>
        /// The groups to set, one list per kind, as GroupAddList.SetGroups fills it from the
        /// dialog's GroupListManager. The groups must be the library's own objects.
        /// </summary>
        public GroupAddList Groups { get; set; }

        /// <summary>
        /// True when at least one field or group kind is set.
        /// </summary>
        public bool HasChanges
        {
            get
            {
                return SetRating || SetDifficulty || SetKeywords || SetCustom || SetCustom2 || GroupTypes.Count > 0;
            }
        }

        /// <summary>
        /// Writes the chosen values into each song and its database row. Every write is queued
        /// for the tablet when the library caches commands; the caller sends them afterwards.
        /// Returns false when any song could not be updated (the others are still written).
        /// </summary>
        public bool Apply(LibraryDataManager ldm, List<Song> songs)
        {
            var allUpdated = true;

            foreach (var song in songs)
            {
                if (song == null || song.Id < 0)
                {
                    continue;
                }

                // UpdateSong rewrites the files, pages and per-page tables from the song object,
                // so they must be loaded before the song is written back.
                ldm.InitializeSong(song, false);

                var originalSetlists = ldm.GetSetlistsForSong(song);

                // The changes go into a copy; the library's object takes them over only after the
                // database accepted them, as SongManager.CommitChanges does.
                var edited = new Song();
                edited.Clone(song, false);

                if (SetRating) edited.Rating = Rating;
                if (SetDifficulty) edited.Difficulty = Difficulty;
                if (SetKeywords) edited.Keywords = Keywords;
                if (SetCustom) edited.Custom = Custom;
                if (SetCustom2) edited.Custom2 = Custom2;

                var albums = Pick(SongGroup.GROUP_TYPE_ALBUMS, Groups.Albums, ldm.GetAlbumsForSong(song));
                var artists = Pick(SongGroup.GROUP_TYPE_ARTISTS, Groups.Artists, ldm.GetArtistsForSong(song));
                var genres = Pick(SongGroup.GROUP_TYPE_GENRES, Groups.Genres, ldm.GetGenresForSong(song));
                var composers = Pick(SongGroup.GROUP_TYPE_COMPOSERS, Groups.Composers, ldm.GetComposersForSong(song));
                var customGroups = Pick(SongGroup.GROUP_TYPE_CUSTOM_GROUPS, Groups.CustomGroups, ldm.GetCustomGroupsForSong(song));
                var keys = Pick(SongGroup.GROUP_TYPE_KEYS, Groups.Keys, ldm.GetKeysForSong(song));
                var signatures = Pick(SongGroup.GROUP_TYPE_SIGNATURES, Groups.Signatures, ldm.GetSignaturesForSong(song));
                var sourceTypes = Pick(SongGroup.GROUP_TYPE_SOURCE_TYPES, Groups.SourceTypes, ldm.GetSourceTypesForSong(song));
                var years = Pick(SongGroup.GROUP_TYPE_YEARS, Groups.Years, ldm.GetYearsForSong(song));
                var collections = Pick(SongGroup.GROUP_TYPE_COLLECTIONS, Groups.Collections, ldm.GetCollectionsForSong(song));

                if (!ldm.UpdateSong(edited, song, albums, artists, genres, composers, customGroups, keys, signatures,
                                    sourceTypes, years, collections, false))
                {
                    allUpdated = false;
                    continue;
                }

                song.Clone(edited, false);

                // Setlists are not part of UpdateSong; SongManager resolves them the same way.
                if (GroupTypes.Contains(SongGroup.GROUP_TYPE_SETLISTS))
                {
                    ldm.BeginTransaction();
                    ldm.ResolveDelta<Setlist>(new List<Setlist>(Groups.Setlists), originalSetlists.ToArray(), edited, song, true);
                    ldm.EndTransaction(true);
                }
            }

            return allUpdated;
        }

        /// <summary>
        /// The chosen groups when that kind is set, otherwise the song's current ones.
        /// </summary>
        private List<T> Pick<T>(int groupType, List<T> chosen, List<T> current) where T : SongGroup
        {
            return GroupTypes.Contains(groupType) ? new List<T>(chosen) : current;
        }
    }
}
