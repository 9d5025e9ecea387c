/*
 * Keeps one shared AutoScrollSettings instance and refreshes its fields from a PreferenceDocument.
 * A missing key leaves that field's current value, so repeated calls overwrite only what is
 * stored.
 */
using Utility;

namespace SelbeVel
{
    /// <summary>
    /// This class is for pulling app preferences.
    /// </summary>
    public class ScrollConfig
    {
        /// <summary>
        /// The same instance is reachable through this public field and through ScrollSettings, so
        /// a change made through either is seen through both.
        /// </summary>
        public static AutoScrollSettings _scrollSettings = new AutoScrollSettings();

        public static void HandleChanges(PreferenceDocument prefs) {
            _scrollSettings.Behavior = prefs.GetInt("scroll_behavior", _scrollSettings.Behavior);
            _scrollSettings.FixedDuration = prefs.GetInt("fixed_duration", _scrollSettings.FixedDuration);
            _scrollSettings.PagePercent = prefs.GetInt("page_percent", _scrollSettings.PagePercent);
            _scrollSettings.PauseDuration = prefs.GetInt("pause_duration", _scrollSettings.PauseDuration);
            _scrollSettings.ScrollOnLoad = prefs.GetBoolean("scroll_on_load", _scrollSettings.ScrollOnLoad);
            _scrollSettings.Speed = prefs.GetInt("scroll_speed", _scrollSettings.Speed);
            _scrollSettings.TimeBeforeScroll = prefs.GetInt("time_before_scroll", _scrollSettings.TimeBeforeScroll);
        }

        /// <summary>
        /// Getter only, so callers edit the returned object rather than replacing it.
        /// </summary>
        public static AutoScrollSettings ScrollSettings
        {
            get { return _scrollSettings; }
        }
    }
}
