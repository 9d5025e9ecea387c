/*
 * Holds compile-time constants, grouped per table, that give the strings code must use for table
 * and column names, plus integer positions for a few of those columns. Many groups build their
 * shared columns from the common constants at the top (`ID_NAME`, `SONG_ID_NAME`, `PAGE_NAME`,
 * `TYPE_NAME`). Others write the same text as a literal, so changing a common constant renames
 * only the columns that reference it. Link tables pair a parent key column with a song key column.
 * The `_INDEX` integers repeat the order in which their group's name constants are listed. Nothing
 * here runs; the class is only a naming catalogue read by other code.
 */
using System;
using System.Text;

namespace SelbeVel
{
    /// <summary>
    /// Every member is `const`, so the compiler copies each value into the code that uses it. A
    /// changed string or index therefore reaches another assembly only after that assembly is
    /// rebuilt against this class.
    /// </summary>
    public class TableDefinitions
    {
        // Common
        public const string ID_NAME = "Id";
        /// <summary>
        /// Most song-linked groups alias this value. Composer songs, text display, every MIDI and
        /// sysex table, smart buttons and smart button MIDI write "SongId" literally, so renaming
        /// here leaves those columns untouched.
        /// </summary>
        public const string SONG_ID_NAME = "SongId";
        /// <summary>
        /// Aliased by the half page, zoom, crop, beats-per-page, layer and annotation page columns.
        /// The smart buttons page column is a separate literal "Page" and does not follow a change.
        /// </summary>
        public const string PAGE_NAME = "Page";
        /// <summary>
        /// Aliased by Files, Genres, AnnotationsBase and StampAnnotations. Metrics, Goals and
        /// SourceType write "Type" literally.
        /// </summary>
        public const string TYPE_NAME = "Type";
        
        // Group
        public const string GROUP_SORT_BY_NAME = "SortBy";
        public const string GROUP_SORT_ASCENDING_NAME = "Ascending";
        /// <summary>
        /// These two strings hold the same text as the bookmark date columns and several
        /// "LastModified" columns elsewhere, but they are separate declarations. Editing one does
        /// not change the others.
        /// </summary>
        public const string GROUP_DATE_CREATED_NAME = "DateCreated";
        public const string GROUP_LAST_MODIFIED_NAME = "LastModified";

        #region Database Tables

        // Songs
        public const string SONGS_TABLE_NAME = "Songs";  
        public const string SONGS_ID_NAME = "Id";
        public const string SONGS_TITLE_NAME = "Title";
        public const string SONGS_DIFFICULTY_NAME = "Difficulty";
        public const string SONGS_CUSTOM_NAME = "Custom";
        public const string SONGS_CUSTOM2_NAME = "Custom2";
        public const string SONGS_LAST_PAGE_NAME = "LastPage";
        public const string SONGS_ORIENTATION_LOCK_NAME = "OrientationLock";
        public const string SONGS_DURATION_NAME = "Duration";
        /// <summary>
        /// The ratings constant maps to a column stored as "Stars". Queries must use the stored
        /// string, not the constant's name.
        /// </summary>
        public const string SONGS_RATINGS_NAME = "Stars";
        public const string SONGS_VERTICAL_ZOOM_NAME = "VerticalZoom";
        public const string SONGS_SORT_TITLE_NAME = "SortTitle";
        public const string SONGS_SHARPEN_NAME = "Sharpen"; //1 Bit flag
        public const string SONGS_SHARPEN_LEVEL_NAME = "SharpenLevel";
        public const string SONGS_CREATION_DATE_NAME = "CreationDate";
        /// <summary>
        /// Songs, Files and AudioFiles, and others, share the column text "LastModified". When two
        /// such tables meet in one SQL query, the column needs a table qualifier to be unambiguous.
        /// </summary>
        public const string SONGS_DATE_LAST_MODIFIED_NAME = "LastModified";
        public const string SONGS_KEYWORDS_NAME = "Keywords";
        public const string SONGS_AUTO_START_AUDIO_NAME = "AutoStartAudio"; //1 Bit flag
        /// <summary>
        /// Songs carries both an "Id" column and a "SongId" column. `SONGS_ID_NAME` and this
        /// constant are different strings and never name the same column.
        /// </summary>
        public const string SONGS_SONG_ID_NAME = SONG_ID_NAME;
        // Metrics 
        public const string METRICS_TABLE_NAME = "Metrics";
        public const string METRICS_ID_NAME = "Id";
        public const string METRICS_TYPE_NAME = "Type";
        public const string METRICS_ENTRY_ID_NAME = "EntryId";
        public const string METRICS_DATE_NAME = "Date";
        public const string METRICS_TIME_VIS_NAME = "TimeVisible";
        // Goals
        public const string GOALS_TABLE_NAME = "Goals";
        public const string GOALS_ID_NAME = "Id";
        public const string GOALS_DURATION_NAME = "Duration";
        public const string GOALS_VIEWS_NAME = "Views";
        public const string GOALS_ITEM_TYPE_NAME = "Type";
        public const string GOALS_ITEM_ID_NAME = "EntryId";

		//Song and Display Settings
		public const string SONG_DS_TABLE_NAME = "SongDisplaySettings";
		public const string SONG_DS_ID_NAME = ID_NAME;
		public const string SONG_DS_SONG_ID_NAME = SONG_ID_NAME;
		public const string SONG_DS_USE_DEFAULT_ADAPTER_NAME = "UseDefaultAdapter";
		public const string SONG_DS_PORTRAIT_ADAPTER_NAME = "PortraitAdapterType";
		public const string SONG_DS_LANDSCAPE_ADAPTER_NAME = "LandscapeAdapterType";
		public const string SONG_DS_USE_DEFAULT_SCALE_NAME = "UseDefaultScaleMode";
		public const string SONG_DS_PORTRAIT_SCALE_NAME = "PortraitScaleMode";
		public const string SONG_DS_LANDSCAPE_SCALE_NAME = "LandscapeScaleMode";

		//Source Type
		public const string SOURCE_TYPE_TABLE_NAME = "SourceType";
		public const string SOURCE_TYPE_ID_NAME = "Id";
		public const string SOURCE_TYPE_TYPE_NAME = "Type";
		public const string SOURCE_TYPE_SORT_BY_NAME = "SortBy";
		//Source Type Songs
		public const string SRCTYPE_SONGS_TABLE_NAME = "SourceTypeSongs";
		public const string SRCTYPE_SONGS_ID_NAME = "Id";
		public const string SRCTYPE_SONGS_TYPE_ID_NAME = "SourceTypeId";
		public const string SRCTYPE_SONGS_SONG_ID_NAME = SONG_ID_NAME;

		// Custom Group Song
		public const string CUSTOM_GROUP_TABLE_NAME = "CustomGroup";
		public const string CUSTOM_GROUP_ID_NAME = "Id";
		public const string CUSTOM_GROUP_NAME_NAME = "Name";
		public const string CUSTOM_GROUP_SORT_BY_NAME = GROUP_SORT_BY_NAME;

		public const string CUSTOM_GROUP_SONGS_TABLE_NAME = "CustomGroupSongs";
		public const string CUSTOM_GROUP_SONGS_ID_NAME = "Id";
		public const string CUSTOM_GROUP_SONGS_GROUP_ID_NAME = "GroupId";
		public const string CUSTOM_GROUP_SONGS_SONG_ID_NAME = SONG_ID_NAME;

		//Group Config
		//Composers
		public const string COMPOSER_TABLE_NAME = "Composer";
		public const string COMPOSER_ID_NAME = "Id";
		public const string COMPOSER_NAME_NAME = "Name";
		public const string COMPOSER_SORT_BY_NAME = "SortBy";

		public const string COMPOSER_SONGS_TABLE_NAME = "ComposerSongs";
		public const string COMPOSER_SONGS_ID_NAME = "Id";
		public const string COMPOSER_SONGS_COMPOSER_ID_NAME = "ComposerId";
		public const string COMPOSER_SONGS_SONG_ID_NAME = "SongId";


		// Files
		public const string FILES_TABLE_NAME = "Files";  
		public const string FILES_ID_NAME = "Id";
		public const string FILES_SONG_ID_NAME = SONG_ID_NAME;
		public const string FILES_PATH_NAME = "Path";
		public const string FILES_PAGE_ORDER_NAME = "PageOrder";
		public const string FILES_SIZE_NAME = "FileSize";
		public const string FILES_LAST_MODIFIED_NAME = "LastModified";
		public const string FILES_SOURCE_NAME = "Source";
		public const string FILES_TYPE_NAME = TYPE_NAME;
		public const string FILES_PASSWORD_NAME = "Password";
		public const string FILES_SOURCE_PAGES_NAME = "SourceFilePageCount";
		/// <summary>
		/// The stored column is "FileHash". AudioFiles keeps its own hash in a differently named
		/// column, "AudioFileHash".
		/// </summary>
		public const string FILES_HASH_NAME = "FileHash";

		//Half Pages
		public const string HALF_POS_TABLE_NAME = "HalfPagePos";
		public const string HALF_POS_ID_NAME = "Id";
		public const string HALF_POS_SONG_ID_NAME = SONG_ID_NAME;
		public const string HALF_POS_PAGE_NAME = PAGE_NAME;
		public const string HALF_POS_POS_NAME = "Position";


        //GROUPS

        // Albums
		public const string ALBUMS_TABLE_NAME = "Books";  
        public const string ALBUMS_ID_NAME = "Id";
        public const string ALBUMS_TITLE_NAME = "Title";
        public const string ALBUMS_SORT_BY_NAME = "SortBy";
        /// <summary>
        /// Positions 0, 1 and 2 follow the listing order Id, Title, SortBy. For example,
        /// `ALBUMS_TITLE_INDEX` = 1 picks Title only when a reader's column list places Id first
        /// and Title second.
        /// </summary>
        public const int ALBUMS_ID_INDEX = 0;
        public const int ALBUMS_TITLE_INDEX = 1;
        public const int ALBUMS_SORT_BY_INDEX = 2;

        /// <summary>
        /// The album-to-song link keeps the album key in "BookId" and the song in the shared song
        /// key.
        /// </summary>
        public const string ALBUM_SONGS_TABLE_NAME = "BookSongs";
        public const string ALBUM_SONGS_ID_NAME = "Id";
        public const string ALBUM_SONGS_ALBUM_ID_NAME = "BookId";
        public const string ALBUM_SONGS_SONG_ID_NAME = SONG_ID_NAME;

		// Artists
		public const string ARTISTS_TABLE_NAME = "Artists";
		public const string ARTISTS_ID_NAME = "Id";
		public const string ARTISTS_NAME_NAME = "Name";
		public const string ARTISTS_SORT_BY_NAME = "SortBy";
        /// <summary>
        /// Same 0/1/2 layout as albums: Id, Name, SortBy in listing order. These positions are
        /// valid only against a column list in that order.
        /// </summary>
        public const int ARTISTS_ID_INDEX = 0;
        public const int ARTISTS_NAME_INDEX = 1;
        public const int ARTISTS_SORT_BY_INDEX = 2;

        /// <summary>
        /// The link table is "ArtistsSongs" with the parent key "ArtistId", singular, while the
        /// parent table is "Artists".
        /// </summary>
        public const string ARTISTS_SONGS_TABLE_NAME = "ArtistsSongs";
		public const string ARTISTS_SONGS_ID_NAME = "Id";
		public const string ARTISTS_SONGS_ARTIST_ID_NAME = "ArtistId";
		public const string ARTISTS_SONGS_SONG_ID_NAME = SONG_ID_NAME;

		// Genres
		public const string GENRES_TABLE_NAME = "Genres";
		public const string GENRES_ID_NAME = "Id";
		public const string GENRES_TYPE_NAME = TYPE_NAME;
		public const string GENRES_SORT_BY_NAME = "SortBy";

		/// <summary>
		/// The genre link table uses "GenreId" as the parent key next to the shared song key.
		/// </summary>
		public const string GENRES_SONGS_TABLE_NAME = "GenresSongs";
		public const string GENRES_SONGS_ID_NAME = "Id";
		public const string GENRES_SONGS_GENRE_ID_NAME = "GenreId";
		public const string GENRES_SONGS_SONG_ID_NAME = SONG_ID_NAME;


		// Key
		public const string KEY_TABLE_NAME = "Key";
		public const string KEY_ID_NAME = "Id";
		public const string KEY_NAME_NAME = "Name";
		public const string KEY_SORT_BY_NAME = "SortBy";


		public const string KEY_SONGS_TABLE_NAME = "KeySongs";
		public const string KEY_SONGS_ID_NAME = "Id";
		public const string KEY_SONGS_KEY_ID_NAME = "KeyId";
		public const string KEY_SONGS_SONG_ID_NAME = SONG_ID_NAME;


		// Year
		public const string YEARS_TABLE_NAME = "Years";
		public const string YEARS_ID_NAME = "Id";
		public const string YEARS_NAME_NAME = "Name";
        public const string YEARS_SORT_BY_NAME = "SortBy";
        /// <summary>
        /// Only two positions are defined: Id at 0 and Name at 1. SortBy, listed third, has no
        /// index constant, so a reader needing it must supply position 2 itself.
        /// </summary>
        public const int YEARS_ID_INDEX = 0;
        public const int YEARS_NAME_INDEX = 1;


        /// <summary>
        /// Years link table; same parent/link layout as the other groupings.
        /// </summary>
        public const string YEARS_SONGS_TABLE_NAME = "YearsSongs";
		public const string YEARS_SONGS_ID_NAME = "Id";
		public const string YEARS_SONGS_YEAR_ID_NAME = "YearId";
		public const string YEARS_SONGS_SONG_ID_NAME = SONG_ID_NAME;


		// Signature
		public const string SIGNATURE_TABLE_NAME = "Signature";
		public const string SIGNATURE_ID_NAME = "Id";
		public const string SIGNATURE_NAME_NAME = "Name";
		public const string SIGNATURE_SORT_BY_NAME = "SortBy";


		public const string SIGNATURE_SONGS_TABLE_NAME = "SignatureSongs";
		public const string SIGNATURE_SONGS_ID_NAME = "Id";
		public const string SIGNATURE_SONGS_SIG_ID_NAME = "SignatureId";
		public const string SIGNATURE_SONGS_SONG_ID_NAME = SONG_ID_NAME;


		//End Group Config

        // Zoom Per Page
        public const string ZOOM_TABLE_NAME = "ZoomPerPage";
        public const string ZOOM_ID_NAME = ID_NAME;
        public const string ZOOM_SONG_ID_NAME = SONG_ID_NAME;
        public const string ZOOM_PAGE_NAME = PAGE_NAME;
        public const string ZOOM_PORT_ZOOM_NAME = "Zoom";
        public const string ZOOM_PORT_PAN_X_NAME = "PortPanX";
        public const string ZOOM_PORT_PAN_Y_NAME = "PortPanY";
        public const string ZOOM_LAND_ZOOM_NAME = "LandZoom";
        public const string ZOOM_LAND_PAN_X_NAME = "LandPanX";
        public const string ZOOM_LAND_PAN_Y_NAME = "LandPanY";
        /// <summary>
        /// The two half-page values live beside the zoom values, in "FirstHalfY" and "SecondHalfY".
        /// </summary>
        public const string ZOOM_FIRST_HALF_POS_NAME = "FirstHalfY";
        public const string ZOOM_SECOND_HALF_POS_NAME = "SecondHalfY";


        // Crop
        public const string CROP_TABLE_NAME = "Crop";
        public const string CROP_ID_NAME = ID_NAME;
        public const string CROP_SONG_ID_NAME = SONG_ID_NAME;
        public const string CROP_PAGE_NAME = PAGE_NAME;
        public const string CROP_LEFT_NAME = "Left";
        public const string CROP_TOP_NAME = "Top";
        public const string CROP_RIGHT_NAME = "Right";
        public const string CROP_BOTTOM_NAME = "Bottom";
        public const string CROP_ROTATION_NAME = "Rotation";


        // Auto Scroll
        public const string AUTO_SCROLL_TABLE_NAME = "AutoScroll";
        public const string AUTO_SCROLL_ID_NAME = ID_NAME;
        public const string AUTO_SCROLL_SONG_ID_NAME = SONG_ID_NAME;
        public const string AUTO_SCROLL_BEHAVIOR_NAME = "Behavior";
        public const string AUTO_SCROLL_PAUSE_DURATION_NAME = "PauseDuration";
        public const string AUTO_SCROLL_SPEED_NAME = "Speed";
        public const string AUTO_SCROLL_FIXED_DURATION_NAME = "FixedDuration";
        public const string AUTO_SCROLL_SCROLL_PERCENT_NAME = "ScrollPercent";
        public const string AUTO_SCROLL_SCROLL_ON_LOAD_NAME = "ScrollOnLoad";
        public const string AUTO_SCROLL_TIME_BEFORE_SCROLL_NAME = "TimeBeforeScroll";


        // Metronome
        public const string METRONOME_TABLE_NAME = "MetronomeSettings";
        public const string METRONOME_ID_NAME = ID_NAME;
        public const string METRONOME_SONG_ID_NAME = SONG_ID_NAME;
        public const string METRONOME_TIME_SIG1_NAME = "Sig1";
        public const string METRONOME_TIME_SIG2_NAME = "Sig2";
        public const string METRONOME_SUBDIV_NAME = "Subdivision";
        public const string METRONOME_SOUND_FX_NAME = "SoundFX";
        public const string METRONOME_ACCENT_FIRST_NAME = "AccentFirst";
        public const string METRONOME_AUTO_START_NAME = "AutoStart";
        public const string METRONOME_COUNT_IN_NAME = "CountIn";
        public const string METRONOME_NUMBER_COUNT_NAME = "NumberCount";
        public const string METRONOME_AUTO_TURN_NAME = "AutoTurn";


        // MetronomeBPP
        public const string METRONOME_BPP_TABLE_NAME = "MetronomeBeatsPerPage";
        public const string METRONOME_BPP_ID_NAME = ID_NAME;
        public const string METRONOME_BPP_SONG_ID_NAME = SONG_ID_NAME;
        public const string METRONOME_BPP_PAGE_NAME = PAGE_NAME;
        public const string METRONOME_BPP_BEATS_NAME = "BeatsPerPage";


        // Tempo
        public const string TEMPO_TABLE_NAME = "Tempos";
        public const string TEMPO_ID_NAME = ID_NAME;
        public const string TEMPO_SONG_ID_NAME = SONG_ID_NAME;
        public const string TEMPO_TEMPO_NAME = "Tempo";
        public const string TEMPO_INDEX_NAME = "TempoIndex";


        // Audio
        public const string AUDIO_TABLE_NAME = "AudioFiles";
        public const string AUDIO_ID_NAME = ID_NAME;
        public const string AUDIO_SONG_ID_NAME = SONG_ID_NAME;
        public const string AUDIO_TITLE_NAME = "Title";
        public const string AUDIO_FILE_NAME = "File";
        public const string AUDIO_FILE_SOURCE_NAME = "FileSource";
        public const string AUDIO_START_POS_NAME = "StartPos";
        public const string AUDIO_END_POS_NAME = "EndPos";
        public const string AUDIO_FILE_SIZE_NAME = "FileSize";
        public const string AUDIO_LAST_MODIFIED_NAME = "LastModified";
        /// <summary>
        /// The A and B positions sit in "APosition" and "BPosition", with a separate "ABEnabled"
        /// column switching that range on.
        /// </summary>
        public const string AUDIO_A_POS_NAME = "APosition";
        public const string AUDIO_B_POS_NAME = "BPosition";
        public const string AUDIO_AB_ENABLED_NAME = "ABEnabled";
        public const string AUDIO_FULL_DURATION_NAME = "FullDuration";
        public const string AUDIO_VOLUME_NAME = "Volume";
        public const string AUDIO_ARTIST_NAME = "Artist";
        public const string AUDIO_PITCH_SHIFT_NAME = "PitchShift";
        public const string AUDIO_TEMPO_SPEED_NAME = "TempoSpeed";
        /// <summary>
        /// The audio hash column is "AudioFileHash", distinct from the Files table's "FileHash".
        /// </summary>
        public const string AUDIO_HASH_NAME = "AudioFileHash"; 


        // Song Notes
        public const string SONG_NOTES_TABLE_NAME = "SongNotes";
        public const string SONG_NOTES_ID_NAME = ID_NAME;
        public const string SONG_NOTES_SONG_ID_NAME = SONG_ID_NAME;
        public const string SONG_NOTES_SHOW_ON_LOAD_NAME = "ShowNotesOnLoad";
        public const string SONG_NOTES_DISPLAY_TIME_NAME = "DisplayTime";
        public const string SONG_NOTES_NOTES_NAME = "Notes";
        public const string SONG_NOTES_TEXT_SIZE_NAME = "TextSize";
        public const string SONG_NOTES_ALIGNMENT_NAME = "Alignment";


        //Bookmarks
        public const string BOOKMARK_TABLE_NAME = "Bookmarks";
        public const string BOOKMARK_ID_NAME = "Id";
        public const string BOOKMARK_SONG_ID_NAME = SONG_ID_NAME;
        public const string BOOKMARK_NAME_NAME = "Name";
        public const string BOOKMARK_PAGENUM_NAME = "PageNum";
        public const string BOOKMARK_SHOW_LIBRARY_NAME = "ShowInLibrary";
        public const string BOOKMARK_DATE_CREATED_NAME = "DateCreated";
        public const string BOOKMARK_LAST_MODIFIED_NAME = "LastModified";

        /// <summary>
        /// Positions 0 through 6 follow the seven bookmark name constants in listing order. For
        /// example, `BOOKMARK_PAGENUM_INDEX` = 3 is the fourth listed column, "PageNum".
        /// </summary>
        public const int BOOKMARK_ID_INDEX = 0;
        public const int BOOKMARK_SONG_ID_INDEX = 1;
        public const int BOOKMARK_NAME_INDEX = 2;
        public const int BOOKMARK_PAGENUM_INDEX = 3;
        public const int BOOKMARK_SHOW_LIBRARY_INDEX = 4;
        public const int BOOKMARK_DATE_CREATED_INDEX = 5;
        public const int BOOKMARK_LAST_MODIFIED_INDEX = 6;


        //Recents
        public const string RECENT_TABLE_NAME = "Recent";
        public const string RECENT_ID_NAME = ID_NAME;
        /// <summary>
        /// The entry id is stored in a column literally named "Song", even though the constant is
        /// called `ENTRY_ID` and pairs with a type column.
        /// </summary>
        public const string RECENT_ENTRY_ID_NAME = "Song";
        public const string RECENT_TYPE_NAME = "RecentType";

        /// <summary>
        /// Positions 0–2 mirror Id, Song and RecentType in listing order.
        /// </summary>
        public const int RECENT_ID_INDEX = 0;
        public const int RECENT_ENTRY_ID_INDEX = 1;
        public const int RECENT_TYPE_INDEX = 2;

        // Setlist
        public const string SETLIST_TABLE_NAME = "Setlists";
        public const string SETLIST_ID_NAME = "Id";
        public const string SETLIST_NAME_NAME = "Name";
        public const string SETLIST_LAST_PAGE_NAME = "LastPage";
        public const string SETLIST_LAST_SONG_INDEX_NAME = "LastIndex";
        public const string SETLIST_SORT_BY_NAME = "SortBy";
        // SetlistSong
        public const string SETLIST_SONG_TABLE_NAME = "SetlistSong";
        public const string SETLIST_SONG_ID_NAME = "Id";
        public const string SETLIST_SONG_SETLIST_ID_NAME = "SetlistId";
        public const string SETLIST_SONG_SONG_ID_NAME = SONG_ID_NAME;


        // SetlistNotes
        public const string SETLIST_NOTES_TABLE_NAME = "SetlistSongNotes";
        public const string SETLIST_NOTES_ID_NAME = ID_NAME;
        public const string SETLIST_NOTES_SETLIST_ID_NAME = "SetlistId";
        public const string SETLIST_NOTES_SONG_ID_NAME = SONG_ID_NAME;
        public const string SETLIST_NOTES_SHOW_ON_LOAD_NAME = "ShowNotesOnLoad";
        public const string SETLIST_NOTES_DISPLAY_TIME_NAME = "DisplayTime";
        public const string SETLIST_NOTES_NOTES_NAME = "Notes";
        public const string SETLIST_NOTES_TEXT_SIZE_NAME = "TextSize";
        public const string SETLIST_NOTES_ALIGNMENT_NAME = "Alignment";


        //Collection
        public const string COLLECTION_TABLE_NAME = "Collections";
        public const string COLLECTION_ID_NAME = "Id";
        public const string COLLECTION_NAME_NAME = "Name";
        public const string COLLECTION_SORT_BY_NAME = "SortBy";
        /// <summary>
        /// Positions 0–2 match Id, Name and SortBy as listed.
        /// </summary>
        public const int COLLECTION_ID_INDEX = 0;
        public const int COLLECTION_NAME_INDEX = 1;
        public const int COLLECTION_SORT_BY_INDEX = 2;

        //CollectionSong
        public const string COLLECTION_SONG_TABLE_NAME = "CollectionSong";
        public const string COLLECTION_SONG_ID_NAME = "Id";
        public const string COLLECTION_SONG_COLLECTION_ID_NAME = "CollectionId";
        public const string COLLECTION_SONG_SONG_ID_NAME = SONG_ID_NAME;


        // Links
        public const string LINKS_TABLE_NAME = "Links";
        public const string LINKS_ID_NAME = ID_NAME;
        public const string LINKS_SONG_ID_NAME = SONG_ID_NAME;
        public const string LINKS_START_POINTX_NAME = "StartPointX";
        public const string LINKS_START_POINTY_NAME = "StartPointY";
        public const string LINKS_END_POINTX_NAME = "EndPointX";
        public const string LINKS_END_POINTY_NAME = "EndPointY";
        public const string LINKS_START_PAGE_NAME = "StartPage";
        public const string LINKS_END_PAGE_NAME = "EndPage";
        public const string LINKS_ZOOM_X_START_NAME = "ZoomXStart";
        public const string LINKS_ZOOM_Y_START_NAME = "ZoomYStart";
        public const string LINKS_ZOOM_X_END_NAME = "ZoomXEnd";
        public const string LINKS_ZOOM_Y_END_NAME = "ZoomYEnd";
        public const string LINKS_RADIUS_NAME = "Radius";
        public const string LINKS_VERSION_NAME = "Version";

        /// <summary>
        /// Fourteen positions, 0 through 13, repeat the listing order of the fourteen link name
        /// constants. For example, `LINKS_END_PAGE_INDEX` = 7 is the eighth listed column,
        /// "EndPage". Inserting a column between them shifts every later index.
        /// </summary>
        public const int LINKS_ID_INDEX = 0;
        public const int LINKS_SONG_ID_INDEX = 1;
        public const int LINKS_START_POINTX_INDEX = 2;
        public const int LINKS_START_POINTY_INDEX = 3;
        public const int LINKS_END_POINTX_INDEX = 4;
        public const int LINKS_END_POINTY_INDEX = 5;
        public const int LINKS_START_PAGE_INDEX = 6;
        public const int LINKS_END_PAGE_INDEX = 7;
        public const int LINKS_ZOOM_X_START_INDEX = 8;
        public const int LINKS_ZOOM_Y_START_INDEX = 9;
        public const int LINKS_ZOOM_X_END_INDEX = 10;
        public const int LINKS_ZOOM_Y_END_INDEX = 11;
        public const int LINKS_RADIUS_INDEX = 12;
        public const int LINKS_VERSION_INDEX = 13;

        // Layers
        public const string LAYERS_TABLE_NAME = "Layers";
        public const string LAYERS_ID_NAME = ID_NAME;
        public const string LAYERS_SONG_ID_NAME = SONG_ID_NAME;
        public const string LAYERS_PAGE_NUM_NAME = PAGE_NAME;
        public const string LAYERS_INDEX_NAME = "LayerIndex";
        public const string LAYERS_NAME_NAME = "Name";
        public const string LAYERS_VISIBLE_NAME = "Visible";


        // Annotations
        public const string ANNOTATIONS_TABLE_NAME = "AnnotationsBase";
        public const string ANNOTATIONS_ID_NAME = ID_NAME;
        public const string ANNOTATIONS_SONG_ID_NAME = SONG_ID_NAME;
        public const string ANNOTATIONS_PAGE_NUM_NAME = PAGE_NAME;
        public const string ANNOTATIONS_TYPE_NAME = TYPE_NAME;
        public const string ANNOTATIONS_OPACITY_NAME = "Opacity";
        /// <summary>
        /// The horizontal zoom column is stored as plain "Zoom", while the vertical one is "ZoomY".
        /// </summary>
        public const string ANNOTATIONS_ZOOM_X_NAME = "Zoom";
        public const string ANNOTATIONS_ZOOM_Y_NAME = "ZoomY";
        public const string ANNOTATIONS_VERSION_NAME = "Version";
        public const string ANNOTATIONS_SRC_PAGE_WIDTH_NAME = "SourcePageWidth";
        public const string ANNOTATIONS_SRC_PAGE_HEIGHT_NAME = "SourcePageHeight";
        public const string ANNOTATIONS_LAYER_NAME = "Layer";

        // Draw Annotations
        public const string DRAW_ANNOTATION_TABLE_NAME = "DrawAnnotations";
        public const string DRAW_ANNOTATION_ID_NAME = ID_NAME;
        public const string DRAW_ANNOTATION_BASE_ID_NAME = "BaseId";
        public const string DRAW_ANNOTATION_COLOR_NAME = "LineColor";
        public const string DRAW_ANNOTATION_FILL_NAME = "FillColor";
        public const string DRAW_ANNOTATION_SIZE_NAME = "LineWidth";
        public const string DRAW_ANNOTATION_DRAW_MODE_NAME = "DrawMode";
        public const string DRAW_ANNOTATION_PEN_MODE_NAME = "PenMode";
        public const string DRAW_ANNOTATION_SMOOTH_MODE_NAME = "SmoothMode";
        /// <summary>
        /// Positions 0–7 follow the eight drawing name constants in listing order. For example,
        /// `DRAW_ANNOTATION_PEN_MODE_INDEX` = 6 is "PenMode".
        /// </summary>
        public const int DRAW_ANNOTATION_ID_INDEX = 0;
        public const int DRAW_ANNOTATION_BASE_ID_INDEX = 1;
        public const int DRAW_ANNOTATION_COLOR_INDEX = 2;
        public const int DRAW_ANNOTATION_FILL_INDEX = 3;
        public const int DRAW_ANNOTATION_SIZE_INDEX = 4;
        public const int DRAW_ANNOTATION_DRAW_MODE_INDEX = 5;
        public const int DRAW_ANNOTATION_PEN_MODE_INDEX = 6;
        public const int DRAW_ANNOTATION_SMOOTH_MODE_INDEX = 7;

        // Stamp Annotation
        public const string STAMP_ANNOTATION_TABLE_NAME = "StampAnnotations";
        public const string STAMP_ANNOTATION_ID_NAME = ID_NAME;
        public const string STAMP_ANNOTATION_BASE_ID_NAME = "BaseId";
        public const string STAMP_ANNOTATION_TYPE_NAME = TYPE_NAME;
        public const string STAMP_ANNOTATION_SIZE_NAME = "Size";
        public const string STAMP_ANNOTATION_FILE_PATH_NAME = "FilePath";
        public const string STAMP_ANNOTATION_COLOR_NAME = "Color";
        public const string STAMP_ANNOTATION_FONT_NAME = "Font";
        public const string STAMP_ANNOTATION_SYMBOL_NAME = "Symbol";

        // Text Annotation
        public const string TEXT_ANNOTATION_TABLE_NAME = "TextboxAnnotations";
        public const string TEXT_ANNOTATION_ID_NAME = ID_NAME;
        public const string TEXT_ANNOTATION_BASE_ID_NAME = "BaseId";
        public const string TEXT_ANNOTATION_COLOR_NAME = "TextColor";
        public const string TEXT_ANNOTATION_TEXT_NAME = "Text";
        public const string TEXT_ANNOTATION_FONT_FAMILY_NAME = "FontFamily";
        public const string TEXT_ANNOTATION_FONT_SIZE_NAME = "FontSize";
        public const string TEXT_ANNOTATION_FONT_STYLE_NAME = "FontStyle";
        public const string TEXT_ANNOTATION_FILL_COLOR_NAME = "FillColor";
        public const string TEXT_ANNOTATION_BORDER_COLOR_NAME = "BorderColor";
        public const string TEXT_ANNOTATION_TEXT_ALIGN_NAME = "TextAlign";
        public const string TEXT_ANNOTATION_HAS_BORDER_NAME = "HasBorder";
        public const string TEXT_ANNOTATION_BORDER_WIDTH_NAME = "BorderWidth";
        public const string TEXT_ANNOTATION_AUTO_SIZE_NAME = "AutoSize";
        public const string TEXT_ANNOTATION_LINE_SPACING_NAME = "LineSpacing";
        /// <summary>
        /// Positions 0–13 repeat the order of the fourteen textbox name constants. For example,
        /// `TEXT_ANNOTATION_HAS_BORDER_INDEX` = 10 is "HasBorder". A reordered column list moves
        /// every later position.
        /// </summary>
        public const int TEXT_ANNOTATION_ID_INDEX = 0;
        public const int TEXT_ANNOTATION_BASE_ID_INDEX = 1;
        public const int TEXT_ANNOTATION_COLOR_INDEX = 2;
        public const int TEXT_ANNOTATION_TEXT_INDEX = 3;
        public const int TEXT_ANNOTATION_FONT_FAMILY_INDEX = 4;
        public const int TEXT_ANNOTATION_FONT_SIZE_INDEX = 5;
        public const int TEXT_ANNOTATION_FONT_STYLE_INDEX = 6;
        public const int TEXT_ANNOTATION_FILL_COLOR_INDEX = 7;
        public const int TEXT_ANNOTATION_BORDER_COLOR_INDEX = 8;
        public const int TEXT_ANNOTATION_TEXT_ALIGN_INDEX = 9;
        public const int TEXT_ANNOTATION_HAS_BORDER_INDEX = 10;
        public const int TEXT_ANNOTATION_BORDER_WIDTH_INDEX = 11;
        public const int TEXT_ANNOTATION_AUTO_SIZE_INDEX = 12;
        public const int TEXT_ANNOTATION_LINE_SPACING_INDEX = 13;

        //Annotation Points
        public const string ANNOTATION_POINTS_TABLE_NAME = "AnnotationPoints";
        public const string ANNOTATION_POINTS_ID_NAME = ID_NAME;
        public const string ANNOTATION_POINTS_ANN_ID_NAME = "AnnotationId";
        public const string ANNOTATION_POINTS_LIST_NAME = "Points";
        public const string ANNOTATION_POINTS_COUNT_NAME = "Count";

        //Text Display Settings
        public const string TEXT_DISPLAY_TABLE = "TextDisplaySettings";
        public const string TEXT_DISPLAY_ID = "Id";
        public const string TEXT_DISPLAY_FILE_ID = "FileId";
        public const string TEXT_DISPLAY_SONG_ID = "SongId";
        public const string TEXT_DISPLAY_FONT_FAMILY = "FontFamily";
        public const string TEXT_DISPLAY_TITLE_SIZE = "TitleSize";
        public const string TEXT_DISPLAY_META_SIZE = "MetaSize";
        public const string TEXT_DISPLAY_LYRICS_SIZE = "LyricsSize";
        public const string TEXT_DISPLAY_CHORDS_SIZE = "ChordsSize";
        public const string TEXT_DISPLAY_LINE_SPACING = "LineSpacing";
        public const string TEXT_DISPLAY_CHORD_HIGHLIGHT = "ChordHighlight";
        public const string TEXT_DISPLAY_CHORD_COLOR = "ChordColor";
        public const string TEXT_DISPLAY_CHORD_STYLE = "ChordStyle";
        public const string TEXT_DISPLAY_TRANSPOSE_STEPS = "Transpose";
        public const string TEXT_DISPLAY_TRANSPOSE_KEY = "TransposeKey";
        public const string TEXT_DISPLAY_CAPO = "Capo";
        public const string TEXT_DISPLAY_NUMBER_CHORDS = "NumberChords";
        public const string TEXT_DISPLAY_SHOW_TITLE = "ShowTitle";
        public const string TEXT_DISPLAY_SHOW_META = "ShowMeta";
        public const string TEXT_DISPLAY_SHOW_LYRICS = "ShowLyrics";
        public const string TEXT_DISPLAY_SHOW_CHORDS = "ShowChords";
        public const string TEXT_DISPLAY_ENABLE_TRANSPOSE = "EnableTranpose";
        public const string TEXT_DISPLAY_ENABLE_CAPO = "EnableCapo";
        public const string TEXT_DISPLAY_SHOW_TABS = "ShowTabs";
        public const string TEXT_DISPLAY_STRUCTURE = "Structure";
        public const string TEXT_DISPLAY_KEY = "Key";
        public const string TEXT_DISPLAY_ENCODING = "Encoding";
        public const string TEXT_DISPLAY_TAB_SIZE = "TabSize";
        public const string TEXT_DISPLAY_CHORUS_SIZE = "ChorusSize";
        public const string TEXT_DISPLAY_RTL = "RTL";
        public const string TEXT_DISPLAY_USE_SHARPS = "UseSharps";

        // MIDI Tables
        // MIDI Command Table
        public const string MIDI_TABLE_NAME = "MIDI";
        public const string MIDI_ID_NAME = "Id";
        public const string MIDI_SONG_ID_NAME = "SongId";
        public const string MIDI_COMMAND_TYPE_NAME = "CommandType";
        public const string MIDI_CABLE_NAME = "Cable";
        public const string MIDI_CHANNEL_NAME = "Channel";
        public const string MIDI_MSB_NAME = "MSB";
        public const string MIDI_LSB_NAME = "LSB";
        public const string MIDI_VALUE_NAME = "Value";
        public const string MIDI_CUSTOM_FIELD_NAME = "CustomField";
        public const string MIDI_SEND_ON_LOAD_NAME = "SendOnLoad";
        public const string MIDI_LOAD_ON_RECV_NAME = "LoadOnRecv";
        public const string MIDI_SEND_MSB_NAME = "SendMSB";
        public const string MIDI_SEND_LSB_NAME = "SendLSB";
        public const string MIDI_SEND_VALUE_NAME = "SendValue";
        public const string MIDI_INPUT_PORT_NAME = "InputPort";
        public const string MIDI_OUTPUT_PORT_NAME = "OutputPort";
        public const string MIDI_LABEL_NAME = "Label";

        // MIDI Sysex Commands
        public const string MIDI_SYSEX_TABLE_NAME = "MidiSysex";
        public const string MIDI_SYSEX_ID_NAME = "Id";
        public const string MIDI_SYSEX_MIDI_ID_NAME = "MidiId";
        public const string MIDI_SYSEX_SONG_ID_NAME = "SongId";
        public const string MIDI_SYSEX_BYTES_NAME = "SysexBytes";

        // Batch MIDI Command Table
        public const string BATCH_MIDI_TABLE_NAME = "BatchMIDI";
        public const string BATCH_MIDI_ID_NAME = "Id";
        public const string BATCH_MIDI_PARENT_ID_NAME = "ParentId";
        public const string BATCH_MIDI_SONG_ID_NAME = "SongId";
        public const string BATCH_MIDI_COMMAND_TYPE_NAME = "CommandType";
        public const string BATCH_MIDI_CABLE_NAME = "Cable";
        public const string BATCH_MIDI_CHANNEL_NAME = "Channel";
        public const string BATCH_MIDI_MSB_NAME = "MSB";
        public const string BATCH_MIDI_LSB_NAME = "LSB";
        public const string BATCH_MIDI_VALUE_NAME = "Value";
        public const string BATCH_MIDI_CUSTOM_FIELD_NAME = "CustomField";
        public const string BATCH_MIDI_SEND_MSB_NAME = "SendMSB";
        public const string BATCH_MIDI_SEND_LSB_NAME = "SendLSB";
        public const string BATCH_MIDI_SEND_VALUE_NAME = "SendValue";
        public const string BATCH_MIDI_LABEL_NAME = "Label";

        //Batch MIDI Sysex Tables
        public const string BATCH_MIDI_SYSEX_TABLE_NAME = "BatchMidiSysex";
        public const string BATCH_MIDI_SYSEX_ID_NAME = "Id";
        public const string BATCH_MIDI_SYSEX_MIDI_ID_NAME = "MidiId";
        public const string BATCH_MIDI_SYSEX_SONG_ID_NAME = "SongId";
        public const string BATCH_MIDI_SYSEX_BYTES_NAME = "SysexBytes";

        // Smart Buttons
        public const string SMART_BUTTONS_TABLE = "SmartButtons";
        public const string SMART_BUTTONS_ID_NAME = "Id";
        public const string SMART_BUTTONS_SONG_ID_NAME = "SongId";
        public const string SMART_BUTTONS_LABEL_NAME = "Label";
        public const string SMART_BUTTONS_PAGE_NAME = "Page";
        public const string SMART_BUTTONS_ACTION_NAME = "Action";
        public const string SMART_BUTTONS_VALUE_NAME = "Value";
        public const string SMART_BUTTONS_VALUE2_NAME = "Value2";
        public const string SMART_BUTTONS_X_POS_NAME = "XPos";
        public const string SMART_BUTTONS_Y_POS_NAME = "YPos";
        public const string SMART_BUTTONS_ZOOM_X_NAME = "ZoomX";
        public const string SMART_BUTTONS_ZOOM_Y_NAME = "ZoomY";
        public const string SMART_BUTTONS_FILE_NAME = "File";
        public const string SMART_BUTTONS_SIZE_NAME = "Size";
        public const string SMART_BUTTONS_VERSION_NAME = "Version";

        // Smart Button MIDI stuff
        // Smart Button MIDI command
        public const string SMART_MIDI_TABLE_NAME = "SmartButtonMIDI";
        public const string SMART_MIDI_ID_NAME = "Id";
        public const string SMART_MIDI_BUTTON_ID_NAME = "ButtonId";
        public const string SMART_MIDI_SONG_ID_NAME = "SongId";
        public const string SMART_MIDI_COMMAND_TYPE_NAME = "CommandType";
        public const string SMART_MIDI_CABLE_NAME = "Cable";
        public const string SMART_MIDI_CHANNEL_NAME = "Channel";
        public const string SMART_MIDI_MSB_NAME = "MSB";
        public const string SMART_MIDI_LSB_NAME = "LSB";
        public const string SMART_MIDI_VALUE_NAME = "Value";
        public const string SMART_MIDI_CUSTOM_FIELD_NAME = "CustomField";
        public const string SMART_MIDI_SEND_MSB_NAME = "SendMSB";
        public const string SMART_MIDI_SEND_LSB_NAME = "SendLSB";
        public const string SMART_MIDI_SEND_VALUE_NAME = "SendValue";
        public const string SMART_MIDI_OUTPUT_PORT_NAME = "OutputPort";
        public const string SMART_MIDI_LABEL_NAME = "Label";

        // Smart Button SysEx commands
        public const string SMART_MIDI_SYSEX_TABLE_NAME = "SmartMidiSysex";
        public const string SMART_MIDI_SYSEX_ID_NAME = "Id";
        public const string SMART_MIDI_SYSEX_MIDI_ID_NAME = "MidiId";
        public const string SMART_MIDI_SYSEX_SONG_ID_NAME = "SongId";
        public const string SMART_MIDI_SYSEX_BYTES_NAME = "SysexBytes";

        // Button Action
        public const string MIDI_ACTION_TABLE_NAME = "MidiAction";
        public const string MIDI_ACTION_ID_NAME = "Id";
        public const string MIDI_ACTION_ACTION_NAME = "Action";

        // Button Action Commands
        public const string MIDI_ACTION_COMMANDS_TABLE_NAME = "BatchMidiAction";
        public const string MIDI_ACTION_COMMANDS_ID_NAME = "Id";
        public const string MIDI_ACTION_COMMANDS_PARENT_ID_NAME = "ParentId";
        public const string MIDI_ACTION_COMMANDS_COMMAND_TYPE_NAME = "CommandType";
        public const string MIDI_ACTION_COMMANDS_CABLE_NAME = "Cable";
        public const string MIDI_ACTION_COMMANDS_CHANNEL_NAME = "Channel";
        public const string MIDI_ACTION_COMMANDS_MSB_NAME = "MSB";
        public const string MIDI_ACTION_COMMANDS_LSB_NAME = "LSB";
        public const string MIDI_ACTION_COMMANDS_VALUE_NAME = "Value";
        public const string MIDI_ACTION_COMMANDS_CUSTOM_FIELD_NAME = "CustomField";
        public const string MIDI_ACTION_COMMANDS_SEND_MSB_NAME = "SendMSB";
        public const string MIDI_ACTION_COMMANDS_SEND_LSB_NAME = "SendLSB";
        public const string MIDI_ACTION_COMMANDS_SEND_VALUE_NAME = "SendValue";
        public const string MIDI_ACTION_COMMANDS_INPUT_PORT_NAME = "InputPort";
        public const string MIDI_ACTION_COMMANDS_LABEL_NAME = "Label";

        // Button Action Sysex Commands
        public const string MIDI_ACTION_SYSEX_TABLE_NAME = "MidiActionSysex";
        public const string MIDI_ACTION_SYSEX_ID_NAME = "Id";
        public const string MIDI_ACTION_SYSEX_MIDI_ID_NAME = "MidiId";
        public const string MIDI_ACTION_SYSEX_BYTES_NAME = "SysexBytes";

        #endregion
    }
}
