using System;
using System.Globalization;
using System.Text;

namespace SelbeVel
{
    /// <summary>
    /// Time helpers. Timestamps are milliseconds since 1970-01-01 UTC, as on the tablet, and
    /// durations are whole seconds.
    /// </summary>
    public static class TimeUtils
    {
        /// <summary>
        /// The current time in milliseconds since the Unix epoch (UTC).
        /// </summary>
        public static long GetCurrentTimeAsMillis()
        {
            return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        }

        /// <summary>
        /// Parses a duration written as plain seconds ("185"), "m:ss" ("3:05") or "h:mm:ss"
        /// ("1:02:03"). Surrounding white space is ignored, and parts are not range-checked, so
        /// "1:90" gives 150. Throws FormatException for anything else, including signs.
        /// </summary>
        public static int ConvertDurationToSeconds(string s)
        {
            if (s == null)
                throw new FormatException("No duration given");

            string[] parts = s.Trim().Split(':');
            if (parts.Length > 3)
                throw new FormatException("Invalid duration: " + s);

            long total = 0;
            for (int i = 0; i < parts.Length; i++)
            {
                string part = parts[i].Trim();
                int value;
                if (part.Length == 0 ||
                    !int.TryParse(part, NumberStyles.None, CultureInfo.InvariantCulture, out value))
                {
                    throw new FormatException("Invalid duration: " + s);
                }
                total = total * 60 + value;
                if (total > int.MaxValue)
                    throw new FormatException("Duration too long: " + s);
            }
            return (int)total;
        }

        /// <summary>
        /// Formats seconds as "m:ss" (185 gives "3:05"), or as "h:mm:ss" from one hour on
        /// (3723 gives "1:02:03"). Negative values are treated as 0.
        /// </summary>
        public static string GetDurationAsString(int seconds)
        {
            return GetDurationAsString((long)seconds);
        }

        public static string GetDurationAsString(long seconds)
        {
            if (seconds < 0)
                seconds = 0;

            long hours = seconds / 3600;
            long minutes = (seconds % 3600) / 60;
            long secs = seconds % 60;

            StringBuilder sb = new StringBuilder(8);
            if (hours > 0)
            {
                sb.Append(hours.ToString(CultureInfo.InvariantCulture)).Append(':');
                sb.Append(minutes.ToString("00", CultureInfo.InvariantCulture));
            }
            else
            {
                sb.Append(minutes.ToString(CultureInfo.InvariantCulture));
            }
            sb.Append(':').Append(secs.ToString("00", CultureInfo.InvariantCulture));
            return sb.ToString();
        }
    }
}
