// Stand-in for the Xceed WPF Toolkit: TimeSpanUpDown, a spinner for durations shown as h:mm:ss.

using System;
using System.Globalization;

namespace Xceed.Wpf.Toolkit
{
    /// <summary>
    /// Spinner for a TimeSpan? value written as h:mm:ss; steps by one second, and does not go
    /// below zero unless Minimum is set lower.
    /// </summary>
    public class TimeSpanUpDown : UpDownBase<TimeSpan>
    {
        public TimeSpanUpDown()
            : base(TimeSpan.Zero, TimeSpan.MaxValue, TimeSpan.FromSeconds(1))
        {
        }

        protected override string Format(TimeSpan value)
        {
            string sign = value < TimeSpan.Zero ? "-" : string.Empty;
            TimeSpan size = value.Duration();
            return sign + ((long)size.TotalHours).ToString(CultureInfo.InvariantCulture) + ":" + size.ToString(@"mm\:ss", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Reads h:mm:ss, m:ss or plain seconds; each part may be larger than its usual range.
        /// </summary>
        protected override bool TryParse(string text, out TimeSpan value)
        {
            value = TimeSpan.Zero;
            bool negative = text.StartsWith("-", StringComparison.Ordinal);
            string[] parts = text.TrimStart('-').Split(':');
            if (parts.Length > 3)
            {
                return false;
            }
            long seconds = 0;
            foreach (string part in parts)
            {
                long number;
                if (!long.TryParse(part.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out number) || number > int.MaxValue)
                {
                    return false;
                }
                seconds = seconds * 60 + number;
            }
            value = TimeSpan.FromSeconds(negative ? -seconds : seconds);
            return true;
        }

        protected override TimeSpan Add(TimeSpan value, TimeSpan increment, int step)
        {
            return step > 0 ? value + increment : value - increment;
        }
    }
}
