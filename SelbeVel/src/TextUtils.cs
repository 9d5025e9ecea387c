using System.Text;

namespace SelbeVel
{
    /// <summary>
    /// Bounded character searches used while parsing text and ChordPro lines.
    /// </summary>
    public static class TextUtils
    {
        /// <summary>
        /// The first index of c in s from start up to, but not including, end; -1 when it does not
        /// occur there. The range is clipped to the string, so an end past its length is allowed.
        /// </summary>
        public static int IndexOf(string s, char c, int start, int end)
        {
            if (s == null)
            {
                return -1;
            }
            if (start < 0)
            {
                start = 0;
            }
            if (end > s.Length)
            {
                end = s.Length;
            }
            for (int i = start; i < end; i++)
            {
                if (s[i] == c)
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// The first index of c in sb at or after start; -1 when it does not occur.
        /// </summary>
        public static int IndexOf(char c, int start, StringBuilder sb)
        {
            if (sb == null)
            {
                return -1;
            }
            if (start < 0)
            {
                start = 0;
            }
            for (int i = start, n = sb.Length; i < n; i++)
            {
                if (sb[i] == c)
                {
                    return i;
                }
            }
            return -1;
        }
    }
}
