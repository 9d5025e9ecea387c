namespace SelbeVel
{
    /// <summary>
    /// Program-wide settings that belong to no other config class.
    /// </summary>
    public static class CoreConfig
    {
        /// <summary>
        /// Name of the main preference document (SharedPrefs.DEFAULT).
        /// </summary>
        public const string DEFAULT_PREFERENCE_NAME = SharedPrefs.DEFAULT;

        /// <summary>
        /// Whether the connected tablet runs the paid version. It starts false and is set only from
        /// what the tablet reports (SocketConnector.HandleIsFv); while false, the library is
        /// limited to the free version's song count.
        /// </summary>
        public static bool IsPaid { get; set; } = false;

        /// <summary>
        /// Set when a library setting that changes how the group tabs look (text size, row colour)
        /// has changed, so the tabs are rebuilt. Whoever rebuilds them clears it.
        /// </summary>
        public static bool RefreshTabsRequired { get; set; } = false;

        public static void SetRefreshTabsRequired()
        {
            RefreshTabsRequired = true;
        }
    }
}
