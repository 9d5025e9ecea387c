namespace SelbeVel
{
    /// <summary>
    /// What is known about the connected tablet. SocketConnector sets IsAndroidTablet and
    /// PathDelimiter together when it learns the tablet's product name.
    /// </summary>
    public static class TabletConfig
    {
        /// <summary>
        /// True for an Android tablet, false for MobileSheets running on Windows.
        /// </summary>
        public static bool IsAndroidTablet { get; set; } = true;

        /// <summary>
        /// The separator used in the tablet's paths: "/" on Android, "\" on Windows.
        /// </summary>
        public static string PathDelimiter { get; set; } = "/";

        /// <summary>
        /// True when the tablet is a Nook; passed to the database when it is opened.
        /// </summary>
        public static bool IsNook { get; set; } = false;

        /// <summary>
        /// Version number of the tablet app, passed to LibraryDataManager. It starts at 1, the
        /// default DatabaseManager itself uses.
        /// </summary>
        public static int TabletVersion { get; set; } = 1;
    }
}
