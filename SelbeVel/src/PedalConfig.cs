/*
 * Holds foot pedal settings in static fields shared by all callers; HandleChanges loads them from
 * a PreferenceDocument and plain get/set properties expose them. HandleChanges turns the stored
 * debounce text into one of the DEBOUNCE_ codes and reads the scroll and duration values as
 * integers, using defaults for missing keys.
 */
using Utility;

namespace SelbeVel
{
    /// <summary>
    /// This class is for pulling app preferences.
    /// </summary>
    public class PedalConfig
    {
        public const int DEBOUNCE_DISABLED = 0;
        public const int DEBOUNCE_QUARTER_SECOND = 1;
        public const int DEBOUNCE_HALF_SECOND = 2;
        public const int DEBOUNCE_SECOND = 3;
        public const int DEBOUNCE_TWO_SECONDS = 4;

        public const int SCROLL_BY_PERCENT_OF_SCREEN = 0;
        public const int SCROLL_BY_PERCENT_OF_PAGE = 1;

        /// <summary>
        /// Starts at the half-second code; HandleChanges replaces it on every call.
        /// </summary>
        private static int _debounce = DEBOUNCE_HALF_SECOND; // half second
        private static int _scrollSpeed = 3;
        private static int _scrollAmount = 20;
        private static int _fixedDuration = 1000;
        private static bool _preventSongChange = false;

        public static void HandleChanges(
            MobileSheetsCommonApp app,
            PreferenceDocument prefs) {

            // Matching is exact. A missing key selects half a second, but any unrecognized text
            // disables debouncing. For example, "One Second" maps to DEBOUNCE_SECOND, which is
            // code 3.
            string debounce = prefs.GetString("debounce_mode", "Half Second");
            if (debounce.Equals("Two Seconds"))
            {
                _debounce = PedalConfig.DEBOUNCE_TWO_SECONDS;
            }
            else if (debounce.Equals("Quarter Second"))
            {
                _debounce = PedalConfig.DEBOUNCE_QUARTER_SECOND;
            }
            else if (debounce.Equals("Half Second"))
            {
                _debounce = PedalConfig.DEBOUNCE_HALF_SECOND;
            }
            else if (debounce.Equals("One Second"))
            {
                _debounce = PedalConfig.DEBOUNCE_SECOND;
            }
            else
            {
                _debounce = PedalConfig.DEBOUNCE_DISABLED;
            }

            // Stored as read with no range check. Missing keys give 3, 20, 1000 and false.
            _scrollSpeed = prefs.GetInt("pedal_scroll_speed", 3);
            _scrollAmount = prefs.GetInt("pedal_scroll_amount", 20);
            _fixedDuration = prefs.GetInt("pedal_fixed_duration", 1000);
            _preventSongChange = prefs.GetBoolean("prevent_pedal_change_song", false);
        }

        /// <summary>
        /// These properties write the fields directly, and a value set here holds until the next
        /// HandleChanges call.
        /// </summary>
        public static int Debounce
        {
            get { return _debounce; }
            set { _debounce = value; }
        }

        public static int ScrollSpeed
        {
            get { return _scrollSpeed; }
            set { _scrollSpeed = value; }
        }

        public static int ScrollAmount
        {
            get { return _scrollAmount; }
            set { _scrollAmount = value; }
        }

        public static int FixedDuration
        {
            get { return _fixedDuration; }
            set { _fixedDuration = value; }
        }

        public static bool PreventSongChange {
            get { return _preventSongChange; }
            set { _preventSongChange = value; }
        }
    }
}
