/*
 * Keeps, as static properties, whether each of the twenty song-editor fields is shown, and stores
 * that choice in the editor-fields preference document. The static constructor loads any saved
 * values the first time any member is touched, so callers never need to load first. LoadFields and
 * SaveFields use the same key strings, and a change to one key has to be made in both, or a saved
 * choice falls back to the default when read.
 */
using SelbeVel;
using Utility;

namespace MobileSheetsCompanion
{
    /// <summary>
    /// Which fields the song editor shows (ConfigureFieldsDialog sets them). They are kept in the
    /// "editor_fields" preferences, read on first use; every field is shown until hidden.
    /// </summary>
    public static class FieldConfig
    {
        /// <summary>
        /// C# runs the property initializers below before this body, so every field is already true
        /// when LoadFields replaces it with a saved value. This runs once per program run.
        /// </summary>
        static FieldConfig()
        {
            LoadFields();
        }

        /// <summary>
        /// True is the default for a field that has no saved value, so a field is shown until it is
        /// hidden and saved.
        /// </summary>
        public static bool ShowCustomSortTitle { get; set; } = true;
        public static bool ShowSongId { get; set; } = true;
        public static bool ShowRating { get; set; } = true;
        public static bool ShowSetlists { get; set; } = true;
        public static bool ShowCollections { get; set; } = true;
        public static bool ShowKeys { get; set; } = true;
        public static bool ShowArtists { get; set; } = true;
        public static bool ShowComposers { get; set; } = true;
        public static bool ShowGenres { get; set; } = true;
        public static bool ShowAlbums { get; set; } = true;
        public static bool ShowYears { get; set; } = true;
        public static bool ShowSources { get; set; } = true;
        public static bool ShowCustomGroup { get; set; } = true;
        public static bool ShowSignatures { get; set; } = true;
        public static bool ShowKeywords { get; set; } = true;
        public static bool ShowCustom { get; set; } = true;
        public static bool ShowCustom2 { get; set; } = true;
        public static bool ShowDifficulty { get; set; } = true;
        public static bool ShowTempos { get; set; } = true;
        public static bool ShowDuration { get; set; } = true;

        /// <summary>
        /// Reads the saved choice; a field never saved keeps its current value.
        /// </summary>
        public static void LoadFields()
        {
            PreferenceDocument doc = new PreferenceDocument(SharedPrefs.EDITOR_FIELDS);
            // When the document cannot be opened, every property keeps its current value.
            if (!doc.Open(false))
                return;
            // Each read passes the property's current value as the fallback. A key missing from
            // the document leaves that field as it was, for example true on first use.
            ShowCustomSortTitle = doc.GetBoolean("show_custom_sort_title", ShowCustomSortTitle);
            ShowSongId = doc.GetBoolean("show_song_id", ShowSongId);
            ShowRating = doc.GetBoolean("show_rating", ShowRating);
            ShowSetlists = doc.GetBoolean("show_setlists", ShowSetlists);
            ShowCollections = doc.GetBoolean("show_collections", ShowCollections);
            ShowKeys = doc.GetBoolean("show_keys", ShowKeys);
            ShowArtists = doc.GetBoolean("show_artists", ShowArtists);
            ShowComposers = doc.GetBoolean("show_composers", ShowComposers);
            ShowGenres = doc.GetBoolean("show_genres", ShowGenres);
            ShowAlbums = doc.GetBoolean("show_albums", ShowAlbums);
            ShowYears = doc.GetBoolean("show_years", ShowYears);
            ShowSources = doc.GetBoolean("show_sources", ShowSources);
            ShowCustomGroup = doc.GetBoolean("show_custom_group", ShowCustomGroup);
            ShowSignatures = doc.GetBoolean("show_signatures", ShowSignatures);
            ShowKeywords = doc.GetBoolean("show_keywords", ShowKeywords);
            ShowCustom = doc.GetBoolean("show_custom", ShowCustom);
            ShowCustom2 = doc.GetBoolean("show_custom2", ShowCustom2);
            ShowDifficulty = doc.GetBoolean("show_difficulty", ShowDifficulty);
            ShowTempos = doc.GetBoolean("show_tempos", ShowTempos);
            ShowDuration = doc.GetBoolean("show_duration", ShowDuration);
        }

        /// <summary>
        /// Saves the current values of the properties. Nothing calls LoadFields again after the
        /// static constructor, so values changed in memory are used at once, whether or not they
        /// are saved.
        /// </summary>
        public static void SaveFields()
        {
            // All twenty values are written, not only the changed ones, so the stored set matches
            // the properties as they are at this call.
            PreferenceDocument doc = new PreferenceDocument(SharedPrefs.EDITOR_FIELDS);
            doc.PutValue<bool>("show_custom_sort_title", ShowCustomSortTitle);
            doc.PutValue<bool>("show_song_id", ShowSongId);
            doc.PutValue<bool>("show_rating", ShowRating);
            doc.PutValue<bool>("show_setlists", ShowSetlists);
            doc.PutValue<bool>("show_collections", ShowCollections);
            doc.PutValue<bool>("show_keys", ShowKeys);
            doc.PutValue<bool>("show_artists", ShowArtists);
            doc.PutValue<bool>("show_composers", ShowComposers);
            doc.PutValue<bool>("show_genres", ShowGenres);
            doc.PutValue<bool>("show_albums", ShowAlbums);
            doc.PutValue<bool>("show_years", ShowYears);
            doc.PutValue<bool>("show_sources", ShowSources);
            doc.PutValue<bool>("show_custom_group", ShowCustomGroup);
            doc.PutValue<bool>("show_signatures", ShowSignatures);
            doc.PutValue<bool>("show_keywords", ShowKeywords);
            doc.PutValue<bool>("show_custom", ShowCustom);
            doc.PutValue<bool>("show_custom2", ShowCustom2);
            doc.PutValue<bool>("show_difficulty", ShowDifficulty);
            doc.PutValue<bool>("show_tempos", ShowTempos);
            doc.PutValue<bool>("show_duration", ShowDuration);
            // Commit comes after every put, so the stored document gets the whole set at once
            // rather than one field at a time.
            doc.Commit();
        }
    }
}
