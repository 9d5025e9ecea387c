namespace SelbeVel
{
    /// <summary>
    /// Display settings, most of them received from the tablet.
    /// </summary>
    public static class DisplayConfig
    {
        /// <summary>
        /// Default song-notes text size, the same as the TextSize column default of the SongNotes
        /// tables.
        /// </summary>
        public const int DEFAULT_SONG_NOTES_TEXT_SIZE = 24;

        /// <summary>
        /// Default song-notes alignment (left; see LibraryConfig.TEXT_ALIGNMENT_*), the same as the
        /// Alignment column default.
        /// </summary>
        public const int DEFAULT_SONG_NOTES_TEXT_ALIGNMENT = 0;

        /// <summary>
        /// Default link radius, the same as DatabaseUpgrader.DEFAULT_RADIUS_SIZE.
        /// </summary>
        public const int DEFAULT_LINK_RADIUS = 28;

        /// <summary>
        /// The tablet's screen density (Android density: 1 at 160 dpi). The tablet sends it with
        /// its settings; until then it is 1.
        /// </summary>
        public static float Density { get; set; } = 1f;

        /// <summary>
        /// When true, pages are drawn inverted (light on dark).
        /// </summary>
        public static bool NightMode { get; set; } = false;

        public static int LinkRadiusDefault { get; set; } = DEFAULT_LINK_RADIUS;

        public static int SongNotesTextSize { get; set; } = DEFAULT_SONG_NOTES_TEXT_SIZE;

        public static int SongNotesTextAlignment { get; set; } = DEFAULT_SONG_NOTES_TEXT_ALIGNMENT;
    }
}
