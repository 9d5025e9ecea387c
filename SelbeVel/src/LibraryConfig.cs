/*
 * Holds the library screen's preferences as static fields that every caller shares, with
 * properties that read or overwrite them directly. HandleChanges copies values from a
 * PreferenceDocument into those fields and supplies a default for each missing key. It then
 * applies fix-ups: it forces some dependent settings, clamps the text size, and maps stored
 * display strings such as row color and alignment onto the integer constants declared here. When
 * the text size or row color ends up different from its value before the call, it asks CoreConfig
 * to refresh tabs. Until HandleChanges first runs, callers see the field initializers.
 */
using System;
using System.Collections.Generic;
using Utility;

namespace SelbeVel
{
    /// <summary>
    /// This class is for pulling app preferences.
    /// </summary>
    public class LibraryConfig
    {
        public const double CAPTION_FACTOR = 0.8125;

        /// <summary>
        /// Integer codes for AlternateRowColor. HandleChanges maps the stored strings "None",
        /// "Light Gray", "Gray" and "Dark Gray" to them in that order.
        /// </summary>
        public const int ROW_COLOR_NONE = 0;
        public const int ROW_COLOR_LIGHT_GRAY = 1;
        public const int ROW_COLOR_GRAY = 2;
        public const int ROW_COLOR_DARK_GRAY = 3;

        /// <summary>
        /// Fallback for TextSize when the stored library_text_size is missing, cannot be parsed or
        /// is not positive.
        /// </summary>
        public const int DEFAULT_TEXT_SIZE = 18;

        /// <summary>
        /// Codes for SongSortingMethod, which is read from the sort_songs_by key with
        /// SORT_SONGS_ALPHA as the default. HandleChanges stores the integer as read and does not
        /// check it against this range.
        /// </summary>
        public const int SORT_SONGS_ALPHA = 0;
        public const int SORT_SONGS_DATE_CREATED = 1;
        public const int SORT_SONGS_DATE_MODIFIED = 2;
        public const int SORT_SONGS_NUMERICALLY = 3;
        public const int SORT_SONGS_CUSTOM = 4;
        public const int SORT_SONGS_CUSTOM2 = 5;
        public const int SORT_SONGS_DIFFICULTY = 6;
        public const int SORT_SONGS_DURATION = 7;
        public const int SORT_SONGS_KEYWORDS = 8;
        public const int SORT_SONGS_RATING = 9;

        /// <summary>
        /// Codes stored in each entry of GroupSortingMethod; every entry defaults to
        /// SORT_GROUP_ALPHA when its key is missing.
        /// </summary>
        public const int SORT_GROUP_ALPHA = 0;
        public const int SORT_GROUP_DATE_CREATED = 1;
        public const int SORT_GROUP_DATE_MODIFIED = 2;
        public const int SORT_GROUP_NUMERICALLY = 3;

        /// <summary>
        /// Codes for TextAlignment, mapped from the strings "Left", "Center" and "Right" of the
        /// text_alignment key.
        /// </summary>
        public const int TEXT_ALIGNMENT_LEFT = 0;
        public const int TEXT_ALIGNMENT_CENTER = 1;
        public const int TEXT_ALIGNMENT_RIGHT = 2;

        public const int MaxSongsAllowed = 8;
        public const int MaxBookmarksAllowed = 2;
        public const int MaxFreeLinksAllowed = 2;
        public const int MaxLinksAllowed = 10;

        /// <summary>
        /// Highest index of the GroupSortingMethod and GroupAscending arrays. Both are sized one
        /// larger, which gives 12 slots numbered 0 through 11.
        /// </summary>
        public const int GROUP_SORT_BOOKMARK_INDEX = 11;

        protected static bool _firstTimeViewingLibrary = true;
        protected static bool _createdDatabaseDefaults = true;
        protected static bool _showHelp = true;
        protected static string _initialPage = "Recent";
        /// <summary>
        /// Stays at DEFAULT_TEXT_SIZE until HandleChanges parses and clamps the stored value.
        /// </summary>
        protected static float _textSize = DEFAULT_TEXT_SIZE;
        protected static bool _useLargeLetters = false;
        protected static int _alternateRowColor = ROW_COLOR_GRAY;
        protected static string _customGroupName = "User Group";
        protected static string _songTitleFormat = "%TITLE%";
        protected static string _songCaptionFormat = "%ARTISTS% - %ALBUMS%";
        protected static bool _setlistShareShowTitle = true;
        protected static string _setlistShareSongFormat = "%TITLE%";
        protected static bool _enableSortIgnore = true;
        /// <summary>
        /// HandleChanges fills this from the ignore_articles key. It clears and refills whichever
        /// list instance this field holds at the time of the call, including one assigned through
        /// the SortIgnoreWords setter.
        /// </summary>
        protected static List<string> _sortIgnoreWords = new List<string>();
        protected static bool _useNumberKeyboard = false;
        protected static bool _useAggressiveCropping = false;
        protected static bool _automaticallyReloadLastPage = false;
        protected static bool _loadEntireSetlist = true;
        protected static bool _showSimpleSongTitles = false;
        protected static bool _showSongCount = false;
        protected static bool _showSetlistDuration = false;
        protected static int _songSortingMethod = SORT_SONGS_ALPHA;
        protected static bool _songSortAscending = true;
        protected static bool _useFormattedTitlesForSorting = true;
        protected static bool _clearFiltersAfterLoad = false;
        public static bool ResetFiltersAfterExitGroupEditor { get; set; } = true;
        protected static bool _autoLoadNextSong = false;
        protected static int _textAlignment = TEXT_ALIGNMENT_LEFT;
        protected static bool _skipOneSongGroups = false;    
        protected static bool _associateAudioAutomatically = false;
        protected static bool _useAudioForFields = false;
        protected static bool _importPdfBookmarks = false;
        protected static bool _leftHandAlphabetList = false;
        protected static bool _showFloatingToolbar = true;
        protected static bool _normalizeCharacters = true;
        public static bool JoinImportedImages { get; set; } = true;
        public static bool CalculateSetlistDurationUsingAudio { get; set; } = true;
        public static bool AutomaticallySaveOnBack { get; set; } = true;
        public static bool UseLanguageSortingRules { get; set; } = true;
        public static bool PersistFiltersBetweenLoads { get; set; } = false;
        public static bool UseTapForExtendedList { get; set; } = false;
        public static bool ResetPageOrderOnFileChange { get; set; } = false;

        /// <summary>
        /// Index i of both arrays is loaded from the keys sorting_method_i and group_ascending_i.
        /// The properties expose the arrays without a setter, so callers change elements in place
        /// rather than replacing the arrays.
        /// </summary>
        protected static int[] _groupSortingMethod = new int[GROUP_SORT_BOOKMARK_INDEX + 1];
        protected static bool[] _groupAscending = new bool[_groupSortingMethod.Length];
        /// <summary>
        /// Stays null until the first HandleChanges call loads it from resources, or until the
        /// Unknown setter assigns it.
        /// </summary>
        protected static string _unknown = null;


        /// <summary>
        /// Reloads every library preference from prefs so the static fields match the stored
        /// values. Order matters: the simple-title, sort-ignore and custom-name fix-ups run after
        /// the plain reads so they override them. The old text size and row color are captured just
        /// before being rewritten so a change can be detected.
        /// </summary>
        public static void HandleChanges(PreferenceDocument prefs)
        {
            _automaticallyReloadLastPage = prefs.GetBoolean("auto_reload_last_page", false);
            _firstTimeViewingLibrary = prefs.GetBoolean("first_time_viewing_library", true);
            _createdDatabaseDefaults = prefs.GetBoolean("created_database_defaults", false);
            _showHelp = prefs.GetBoolean("show_help", true);
            _initialPage = prefs.GetString("initial_load_section", "Recent");
            _useLargeLetters = prefs.GetBoolean("large_letters", false);
            _loadEntireSetlist = prefs.GetBoolean("load_entire_setlist", true);
            _showSimpleSongTitles = prefs.GetBoolean("show_simple_song_titles", false);
            _enableSortIgnore = prefs.GetBoolean("enable_sort_ignore", true);
            _songTitleFormat = prefs.GetString("song_title_format", "%TITLE%");
            _songCaptionFormat = prefs.GetString("song_caption_format", "%ARTISTS% - %ALBUMS%");
            _setlistShareShowTitle = prefs.GetBoolean("setlist_share_show_title", true);
            _setlistShareSongFormat = prefs.GetString("setlist_share_song_format", "%TITLE%");
            _useNumberKeyboard = prefs.GetBoolean("use_number_keyboard", false);
            _customGroupName = prefs.GetString("custom_group_name", "");

            // keep the current values when these settings are missing
            _showSongCount = prefs.GetBoolean("show_song_count", _showSongCount);
            _showSetlistDuration = prefs.GetBoolean("show_setlist_duration", _showSetlistDuration); 

            _useAggressiveCropping = prefs.GetBoolean("aggressively_crop", false);

            _songSortingMethod = prefs.GetInt("sort_songs_by", SORT_SONGS_ALPHA);
            _songSortAscending = prefs.GetBoolean("sort_songs_ascending", true);
            _useFormattedTitlesForSorting = prefs.GetBoolean("use_formatted_titles_for_sorting", true);
            _clearFiltersAfterLoad = prefs.GetBoolean("clear_filters_after_load", false);
            ResetFiltersAfterExitGroupEditor = prefs.GetBoolean("reset_filters_exiting_group_editor", true);
            _autoLoadNextSong = prefs.GetBoolean("auto_load_next_song", false);
            _skipOneSongGroups = prefs.GetBoolean("skip_one_song_groups", false);
            _associateAudioAutomatically = prefs.GetBoolean("associate_audio_automatically", false);
            _useAudioForFields = prefs.GetBoolean("use_audio_for_fields", false);
            _importPdfBookmarks = prefs.GetBoolean("import_pdf_bookmarks", false);
            _leftHandAlphabetList = prefs.GetBoolean("left_hand_alphabet_list", false);
            _normalizeCharacters = prefs.GetBoolean("normalize_characters", true);
            _showFloatingToolbar = prefs.GetBoolean("show_library_floating_toolbar", true);
            UseLanguageSortingRules = prefs.GetBoolean("use_language_sorting_rules", true);
            PersistFiltersBetweenLoads = prefs.GetBoolean("persist_filters", false);
            UseTapForExtendedList = prefs.GetBoolean("show_letter_list_tap", false);
            JoinImportedImages = prefs.GetBoolean("join_imported_images", true);
            CalculateSetlistDurationUsingAudio = prefs.GetBoolean("calc_dur_using_audio", false);
            AutomaticallySaveOnBack = prefs.GetBoolean("auto_save_on_back", true);
            ResetPageOrderOnFileChange = prefs.GetBoolean("reset_page_order", false);

            // Walks indices 0 to 11; for example, index 3 reads sorting_method_3 and
            // group_ascending_3. A missing key gives alphabetical, ascending sorting for that
            // slot.
            for (int ii = 0; ii < _groupSortingMethod.Length; ii++)
            {
                _groupSortingMethod[ii] = prefs.GetInt("sorting_method_" + ii, SORT_GROUP_ALPHA);
                _groupAscending[ii] = prefs.GetBoolean("group_ascending_" + ii, true);
            }

            // Runs after show_simple_song_titles was read, so an empty caption format turns simple
            // titles on regardless of the stored choice.
            if (_songCaptionFormat.Length == 0)
            {
                _showSimpleSongTitles = true; // don't allow it to be empty
            }

            // The default used for a missing custom_group_name key is empty, so a missing key also
            // ends up with the localized CustomGroup resource.
            if (_customGroupName.Length == 0)
            {
                _customGroupName = SelbeVel.Properties.Resources.CustomGroup;
            }
            // Only a call that finds this null fills it from resources; later calls keep whatever
            // value is already present.
            if (_unknown == null)
            {
                _unknown = SelbeVel.Properties.Resources.Unknown;
            }

            // A missing key falls back to the resource list of default articles rather than to an
            // empty string.
            string articles = prefs.GetString("ignore_articles", SelbeVel.Properties.Resources.DefaultIgnoreArticles);

            // Cleared first so that words from a previous call do not pile up.
            _sortIgnoreWords.Clear();
            if (articles.Length > 0)
            {
                // Commas and spaces both act as separators and empty pieces are dropped, so "The,
                // A,An" yields The, A and An. A value made only of separators leaves the list
                // empty while EnableSortIgnore keeps its stored value.
                string[] split = articles.Split(new char[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);
                _sortIgnoreWords.AddRange(split);
            }
            else
            {
                // An empty article string overrides the enable_sort_ignore value read earlier and
                // turns sort-ignore off.
                _enableSortIgnore = false;
            }

            // Saved so the parsed result can be compared against it, which means tabs refresh only
            // when the size actually changes.
            var oldTextSize = _textSize;

            string textSizePref = prefs.GetString("library_text_size", DEFAULT_TEXT_SIZE.ToString());

            try
            {
                // A failed parse leaves _textSize at 0, and the next check turns that into
                // DEFAULT_TEXT_SIZE. Parsing follows the current culture's number format. Worked
                // values: "abc" or "-4" give 18, "5" gives 8, "100" gives 75, and "30" stays 30.
                float.TryParse(textSizePref, out _textSize);
                if (_textSize <= 0)
                {
                    _textSize = DEFAULT_TEXT_SIZE;
                }
                else if (_textSize < 8)
                {
                    _textSize = 8;
                }
                else if (_textSize > 75)
                {
                    _textSize = 75;
                }
            }
            catch (Exception) { }

            // The tab refresh request is raised only when the clamped size differs from the size
            // before the call.
            if (oldTextSize != _textSize)
                CoreConfig.SetRefreshTabsRequired();

            var oldAltRowColor = _alternateRowColor;

            // Matching is exact and case-sensitive. Any string other than the four listed leaves
            // _alternateRowColor at its previous value, and a missing key selects Gray.
            string altRowColor = prefs.GetString("alternate_row_color", "Gray");

            if (altRowColor.Equals("None"))
            {
                _alternateRowColor = ROW_COLOR_NONE;
            }
            else if (altRowColor.Equals("Light Gray"))
            {
                _alternateRowColor = ROW_COLOR_LIGHT_GRAY;
            }
            else if (altRowColor.Equals("Gray"))
            {
                _alternateRowColor = ROW_COLOR_GRAY;
            }
            else if (altRowColor.Equals("Dark Gray"))
            {
                _alternateRowColor = ROW_COLOR_DARK_GRAY;
            }

            if(oldAltRowColor != _alternateRowColor)
                CoreConfig.SetRefreshTabsRequired();

            // As with row colors, an unrecognized string keeps the previous alignment, and a
            // missing key selects left alignment.
            string textAlign = prefs.GetString("text_alignment", "Left");

            if (textAlign.Equals("Left"))
            {
                _textAlignment = TEXT_ALIGNMENT_LEFT;
            }
            else if (textAlign.Equals("Center"))
            {
                _textAlignment = TEXT_ALIGNMENT_CENTER;
            }
            else if (textAlign.Equals("Right"))
            {
                _textAlignment = TEXT_ALIGNMENT_RIGHT;
            }
        }

        /// <summary>
        /// Each property below reads or writes its static field directly with no validation. A
        /// value set through a property holds until the next HandleChanges call reloads it from
        /// prefs.
        /// </summary>
        public static bool FirstTimeViewingLibrary
        {
            get { return _firstTimeViewingLibrary; }
            set { _firstTimeViewingLibrary = value; }
        }

        public static bool CreatedDatabaseDefaults
        {
            get { return _createdDatabaseDefaults; }
            set { _createdDatabaseDefaults = value; }
        }

        public static bool ShowHelp
        {
            get { return _showHelp; }
            set { _showHelp = value; }
        }

        public static string InitialPage
        {
            get { return _initialPage; }
            set { _initialPage = value; }
        }

        /// <summary>
        /// The setter skips the 8 to 75 clamp that HandleChanges applies and does not request a tab
        /// refresh.
        /// </summary>
        public static float TextSize
        {
            get { return _textSize; }
            set { _textSize = value; }
        }

        public static bool UseLargeLetters
        {
            get { return _useLargeLetters; }
            set { _useLargeLetters = value; }
        }

        /// <summary>
        /// Holds one of the ROW_COLOR_ codes when HandleChanges loads it, but the setter accepts
        /// any integer.
        /// </summary>
        public static int AlternateRowColor
        {
            get { return _alternateRowColor; }
            set { _alternateRowColor = value; }
        }

        public static string CustomGroupName
        {
            get { return _customGroupName; }
            set { _customGroupName = value; }
        }

        public static string SongTitleFormat
        {
            get { return _songTitleFormat; }
            set { _songTitleFormat = value; }
        }

        public static string SongCaptionFormat
        {
            get { return _songCaptionFormat; }
            set { _songCaptionFormat = value; }
        }

        /// <summary>
        /// Backed by the setlist-share fields, which are loaded from the setlist_share_show_title
        /// and setlist_share_song_format keys.
        /// </summary>
        public static bool GroupShareShowTitle
        {
            get { return _setlistShareShowTitle; }
            set { _setlistShareShowTitle = value; }
        }

        public static string GroupShareSongFormat
        {
            get { return _setlistShareSongFormat; }
            set { _setlistShareSongFormat = value; }
        }

        public static bool EnableSortIgnore
        {
            get { return _enableSortIgnore; }
            set { _enableSortIgnore = value; }
        }

        /// <summary>
        /// Returns the live list, so edits made by callers change the words in use until the next
        /// HandleChanges call clears the list.
        /// </summary>
        public static List<string> SortIgnoreWords
        {
            get { return _sortIgnoreWords; }
            set { _sortIgnoreWords = value; }
        }

        public static bool UseNumberKeyboard
        {
            get { return _useNumberKeyboard; }
            set { _useNumberKeyboard = value; }
        }

        public static bool UseAggressiveCropping
        {
            get { return _useAggressiveCropping; }
            set { _useAggressiveCropping = value; }
        }

        public static bool AutomaticallyReloadLastPage
        {
            get { return _automaticallyReloadLastPage; }
            set { _automaticallyReloadLastPage = value; }
        }

        public static bool LoadEntireSetlist
        {
            get { return _loadEntireSetlist; }
            set { _loadEntireSetlist = value; }
        }

        public static bool ShowSimpleSongTitles
        {
            get { return _showSimpleSongTitles; }
            set { _showSimpleSongTitles = value; }
        }

        public static bool ShowSongCount
        {
            get { return _showSongCount; }
            set { _showSongCount = value; }
        }

        public static bool ShowSetlistDuration
        {
            get { return _showSetlistDuration; }
            set { _showSetlistDuration = value; }
        }

        public static int SongSortingMethod
        {
            get { return _songSortingMethod; }
            set { _songSortingMethod = value; }
        }

        public static bool SongSortAscending
        {
            get { return _songSortAscending; }
            set { _songSortAscending = value; }
        }

        public static bool UseFormattedTitlesForSorting
        {
            get { return _useFormattedTitlesForSorting; }
            set { _useFormattedTitlesForSorting = value; }
        }

        public static bool ClearFiltersAfterLoad
        {
            get { return _clearFiltersAfterLoad; }
            set { _clearFiltersAfterLoad = value;  }
        }

        public static bool AutoLoadNextSong
        {
            get { return _autoLoadNextSong; }
            set { _autoLoadNextSong = value; }
        }

        public static int TextAlignment
        {
            get { return _textAlignment; }
            set { _textAlignment = value; }
        }

        public static bool SkipOneSongGroups
        {
            get { return _skipOneSongGroups; }
            set { _skipOneSongGroups = value; }
        }    

        public static bool AssociateAudioAutomatically
        {
            get { return _associateAudioAutomatically; }
            set { _associateAudioAutomatically = value; }
        }

        public static bool UseAudioForFields
        {
            get { return _useAudioForFields; }
            set { _useAudioForFields = value; }
        }

        public static bool ImportPdfBookmarks
        {
            get { return _importPdfBookmarks; }
            set { _importPdfBookmarks = value; }
        }

        public static bool LeftHandAlphabetList
        {
            get { return _leftHandAlphabetList; }
            set { _leftHandAlphabetList = value; }
        }

        public static bool ShowFloatingToolbar
        {
            get { return _showFloatingToolbar; }
            set { _showFloatingToolbar = value; }
        }

        public static bool NormalizeCharacters
        {
            get { return _normalizeCharacters; }
            set { _normalizeCharacters = value; }
        }

        /// <summary>
        /// Returns the shared array itself, indexed 0 to GROUP_SORT_BOOKMARK_INDEX. Writing an
        /// element changes that setting for every caller.
        /// </summary>
        public static int[] GroupSortingMethod
        {
            get { return _groupSortingMethod; }
        }

        public static bool[] GroupAscending
        {
            get { return _groupAscending; }
        }

        public static string Unknown
        {
            get { return _unknown; }
            set { _unknown = value; }
        }
    }
}
