using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace SelbeVel
{
    /// <summary>
    /// General helpers shared by the library and the companion program: paths (which may be the
    /// tablet's '/' paths or Windows '\' paths), Java-style string helpers, list helpers and
    /// charset detection.
    /// </summary>
    public static class CommonUtils
    {
        /// <summary>
        /// How much of a file DetectCharset reads at most.
        /// </summary>
        private const int MAX_CHARSET_BYTES = 1024 * 1024;

        #region Time

        /// <summary>
        /// The current time in milliseconds since the Unix epoch (UTC), the unit of the
        /// LastModified values.
        /// </summary>
        public static long CurrentTime
        {
            get { return TimeUtils.GetCurrentTimeAsMillis(); }
        }

        #endregion

        #region Paths

        /// <summary>
        /// Returns the part after the last '/' or '\', so both tablet and Windows paths work:
        /// "/sdcard/a/b.pdf" and "C:\a\b.pdf" both give "b.pdf". A null path gives "".
        /// </summary>
        public static string GetFileName(string path)
        {
            if (path == null)
                return "";

            int pos = path.LastIndexOfAny(new[] { '/', '\\' });
            return pos >= 0 ? path.Substring(pos + 1) : path;
        }

        /// <summary>
        /// The file name without its directory and without its last extension:
        /// "/a/b.song.pdf" gives "b.song". A name whose only dot is the first character
        /// (".pdf") is returned as it is.
        /// </summary>
        public static string GetFileNameWithoutExtension(string path)
        {
            string name = GetFileName(path);
            int pos = name.LastIndexOf('.');
            return pos > 0 ? name.Substring(0, pos) : name;
        }

        /// <summary>
        /// The extension without the dot, in its original case ("b.PDF" gives "PDF"), or "" when
        /// the file name has none. Dots in directory names are ignored.
        /// </summary>
        public static string GetExtension(string path)
        {
            string name = GetFileName(path);
            int pos = name.LastIndexOf('.');
            return pos > 0 ? name.Substring(pos + 1) : "";
        }

        /// <summary>
        /// Whether the path is absolute for either the tablet or Windows, whatever the platform
        /// this runs on: it starts with '/' or '\' (including UNC paths) or with a drive letter
        /// followed by ':' ("C:\Music", "C:").
        /// </summary>
        public static bool IsPathRooted(string path)
        {
            if (string.IsNullOrEmpty(path))
                return false;

            char first = path[0];
            if (first == '/' || first == '\\')
                return true;

            return path.Length >= 2 && path[1] == ':' &&
                   ((first >= 'A' && first <= 'Z') || (first >= 'a' && first <= 'z'));
        }

        /// <summary>
        /// Same as IsPathRooted.
        /// </summary>
        public static bool PathIsRooted(string path)
        {
            return IsPathRooted(path);
        }

        #endregion

        #region Strings

        /// <summary>
        /// Java-style substring: the characters from start up to, but not including, end.
        /// Throws ArgumentOutOfRangeException when start &lt; 0, end &gt; s.Length or start &gt; end.
        /// </summary>
        public static string SubstringEx(string s, int start, int end)
        {
            return s.Substring(start, end - start);
        }

        /// <summary>
        /// Java-style StringBuilder.substring(start, end): end is exclusive.
        /// </summary>
        public static string Substring(StringBuilder sb, int start, int end)
        {
            return sb.ToString(start, end - start);
        }

        /// <summary>
        /// Java-style StringBuilder.delete(start, end): removes the characters from start up to,
        /// but not including, end. An end past the text is treated as its length.
        /// </summary>
        public static void Delete(StringBuilder sb, int start, int end)
        {
            if (end > sb.Length)
                end = sb.Length;
            if (start < 0 || start > end)
                throw new ArgumentOutOfRangeException("start");
            sb.Remove(start, end - start);
        }

        /// <summary>
        /// Parses an integer (invariant culture, surrounding white space allowed), returning
        /// defaultValue for null, empty or invalid text.
        /// </summary>
        public static int SafeParseInt(string s, int defaultValue)
        {
            if (s == null)
                return defaultValue;

            int result;
            if (int.TryParse(s.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out result))
                return result;
            return defaultValue;
        }

        /// <summary>
        /// Joins the values with the separator, e.g. (120, 90) and ", " give "120, 90". A null
        /// list gives "".
        /// </summary>
        public static string ToString<T>(IEnumerable<T> values, string separator)
        {
            if (values == null)
                return "";
            return string.Join(separator ?? "", values);
        }

        /// <summary>
        /// Prepares a title for sorting: typographic quotes become straight ones, non-breaking
        /// spaces become spaces, and surrounding white space is removed. With
        /// normalizeCharacters, accents are removed ("Élan" gives "Elan") and a few letters
        /// without a decomposition are spelled out ("Straße" gives "Strasse"), so accented titles
        /// sort with their plain letters.
        /// </summary>
        public static string FixString(string s, bool normalizeCharacters)
        {
            if (string.IsNullOrEmpty(s))
                return s ?? "";

            StringBuilder sb = new StringBuilder(s.Length);
            foreach (char c in s)
            {
                switch (c)
                {
                    case '\u2018':
                    case '\u2019':
                    case '\u201A':
                    case '\u201B':
                    case '\u2032':
                    case '`':
                        sb.Append('\'');
                        break;
                    case '\u201C':
                    case '\u201D':
                    case '\u201E':
                    case '\u201F':
                    case '\u2033':
                        sb.Append('"');
                        break;
                    case '\u00A0':
                    case '\u2007':
                    case '\u202F':
                        sb.Append(' ');
                        break;
                    default:
                        sb.Append(c);
                        break;
                }
            }

            string result = sb.ToString().Trim();
            if (!normalizeCharacters)
                return result;

            string decomposed = result.Normalize(NormalizationForm.FormD);
            sb.Clear();
            foreach (char c in decomposed)
            {
                if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark)
                    continue;

                switch (c)
                {
                    case 'ß':
                        sb.Append("ss");
                        break;
                    case 'æ':
                        sb.Append("ae");
                        break;
                    case 'Æ':
                        sb.Append("AE");
                        break;
                    case 'œ':
                        sb.Append("oe");
                        break;
                    case 'Œ':
                        sb.Append("OE");
                        break;
                    case 'ø':
                        sb.Append('o');
                        break;
                    case 'Ø':
                        sb.Append('O');
                        break;
                    case 'ł':
                        sb.Append('l');
                        break;
                    case 'Ł':
                        sb.Append('L');
                        break;
                    case 'đ':
                        sb.Append('d');
                        break;
                    case 'Đ':
                        sb.Append('D');
                        break;
                    default:
                        sb.Append(c);
                        break;
                }
            }
            return sb.ToString().Normalize(NormalizationForm.FormC);
        }

        /// <summary>
        /// Makes a song title from a file name by dropping the last extension and surrounding
        /// white space: "Blue Moon.pdf" gives "Blue Moon". When isPath is true the argument is a
        /// full path ('/' or '\' separated) and its directory is dropped first. A name that would
        /// become empty (".pdf") is kept whole.
        /// </summary>
        public static string ExtractSongName(string fileName, bool isPath)
        {
            if (fileName == null)
                return "";

            string name = isPath ? GetFileName(fileName) : fileName;
            int pos = name.LastIndexOf('.');
            if (pos > 0)
                name = name.Substring(0, pos);
            return name.Trim();
        }

        #endregion

        #region Arrays and lists

        /// <summary>
        /// True when both arrays are null, or both hold the same bytes.
        /// </summary>
        public static bool AreEqual(byte[] a, byte[] b)
        {
            if (ReferenceEquals(a, b))
                return true;
            if (a == null || b == null || a.Length != b.Length)
                return false;
            return a.AsSpan().SequenceEqual(b);
        }

        /// <summary>
        /// Same as AreEqual.
        /// </summary>
        public static bool IsEqualTo(byte[] a, byte[] b)
        {
            return AreEqual(a, b);
        }

        /// <summary>
        /// Adds to dest each item of source that dest does not already contain (by Equals).
        /// A null source adds nothing.
        /// </summary>
        public static void AddNonDuplicates<T>(List<T> source, List<T> dest)
        {
            if (source == null)
                return;

            foreach (T t in source)
            {
                if (!dest.Contains(t))
                    dest.Add(t);
            }
        }

        /// <summary>
        /// Moves the item at oldIndex to newIndex, shifting the items between, like
        /// ObservableCollection.Move.
        /// </summary>
        public static void Move<T>(IList<T> list, int oldIndex, int newIndex)
        {
            if (oldIndex == newIndex)
                return;

            T item = list[oldIndex];
            list.RemoveAt(oldIndex);
            list.Insert(newIndex, item);
        }

        /// <summary>
        /// Shuffles the list in place (Fisher-Yates).
        /// </summary>
        public static void Shuffle<T>(IList<T> list)
        {
            Random random = Random.Shared;
            for (int i = list.Count - 1; i > 0; i--)
            {
                int j = random.Next(i + 1);
                T tmp = list[i];
                list[i] = list[j];
                list[j] = tmp;
            }
        }

        /// <summary>
        /// Sorts the list in place with a stable sort: items the comparer finds equal keep their
        /// order, as with Java's TimSort (List.Sort is not stable).
        /// </summary>
        public static void TimSort<T>(List<T> list, IComparer<T> comparer)
        {
            if (list == null || list.Count < 2)
                return;

            List<T> sorted = list.OrderBy(item => item, comparer ?? Comparer<T>.Default).ToList();
            list.Clear();
            list.AddRange(sorted);
        }

        /// <summary>
        /// The songs held by the list items, in the items' order.
        /// </summary>
        public static List<Song> GetSongList(List<ListItemObject> items)
        {
            List<Song> songs = new List<Song>(items == null ? 0 : items.Count);
            if (items == null)
                return songs;

            foreach (ListItemObject item in items)
            {
                if (item != null)
                    songs.Add((Song)item.Data);
            }
            return songs;
        }

        #endregion

        #region Geometry

        /// <summary>
        /// Maps src, a rectangle in an image of width x height pixels, to where it lies after the
        /// image is turned by rotation degrees (a multiple of 90; negative and over 360 allowed),
        /// clockwise when clockwise is true, and writes the result to dst. The edges are pixel
        /// indices and inclusive, as in PageInfo.Bounds: after a clockwise quarter turn the pixel
        /// (x, y) is at (height - 1 - y, x). Other angles copy src unchanged.
        /// </summary>
        public static void RotateRect(Rect src, Rect dst, int width, int height, int rotation, bool clockwise)
        {
            if (src == null || dst == null)
                return;

            int degrees = ((rotation % 360) + 360) % 360;
            if (!clockwise)
                degrees = (360 - degrees) % 360;

            int left = src.Left;
            int top = src.Top;
            int right = src.Right;
            int bottom = src.Bottom;

            switch (degrees)
            {
                case 90:
                    dst.Left = height - 1 - bottom;
                    dst.Top = left;
                    dst.Right = height - 1 - top;
                    dst.Bottom = right;
                    break;
                case 180:
                    dst.Left = width - 1 - right;
                    dst.Top = height - 1 - bottom;
                    dst.Right = width - 1 - left;
                    dst.Bottom = height - 1 - top;
                    break;
                case 270:
                    dst.Left = top;
                    dst.Top = width - 1 - right;
                    dst.Right = bottom;
                    dst.Bottom = width - 1 - left;
                    break;
                default:
                    dst.Left = left;
                    dst.Top = top;
                    dst.Right = right;
                    dst.Bottom = bottom;
                    break;
            }
        }

        #endregion

        #region Charset

        /// <summary>
        /// Guesses the text encoding of a file with the Ude charset detector (reading at most the
        /// first megabyte). Returns a name such as "UTF-8", "ASCII", "UTF-16LE" or
        /// "windows-1252" (the names TextConfig.EncodingToEnum knows), or null when the file is
        /// empty, cannot be read or nothing was detected.
        /// </summary>
        public static string DetectCharset(string path)
        {
            if (string.IsNullOrEmpty(path))
                return null;

            try
            {
                using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    Ude.CharsetDetector detector = new Ude.CharsetDetector();
                    byte[] buffer = new byte[16 * 1024];
                    int total = 0;
                    int read;
                    while (total < MAX_CHARSET_BYTES && (read = stream.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        detector.Feed(buffer, 0, read);
                        total += read;
                        if (detector.IsDone())
                            break;
                    }
                    detector.DataEnd();

                    string charset = detector.Charset;
                    return string.IsNullOrEmpty(charset) ? null : charset;
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        #endregion
    }
}
