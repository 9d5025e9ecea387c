using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace Utility
{
    /// <summary>
    /// A named store of preferences, the desktop counterpart of Android's SharedPreferences. Each
    /// document is one UTF-8 text file, "&lt;name&gt;.prefs", in the program's folder under the
    /// user's application data folder. The file holds one "key=value" line per preference. In
    /// keys and values a backslash, a line break, a carriage return and '=' are written as "\\",
    /// "\n", "\r" and "\=", so every string survives a round trip.
    /// Constructing a document loads its file when the file exists. PutValue changes only the
    /// copy in memory; Commit writes the whole document back.
    /// </summary>
    public class PreferenceDocument
    {
        /// <summary>
        /// The program's data folder name, the same one the updater and the log files use.
        /// </summary>
        public const string DATA_FOLDER_NAME = "MobileSheetsProCompanion";

        public const string FILE_EXTENSION = ".prefs";

        private readonly object _lock = new object();
        private readonly Dictionary<string, string> _values = new Dictionary<string, string>(StringComparer.Ordinal);
        private readonly string _name;
        private readonly string _path;
        private bool _dirty;

        public PreferenceDocument(string name)
        {
            if (string.IsNullOrEmpty(name))
                throw new ArgumentException("A preference document needs a name", "name");

            _name = name;
            _path = Path.Combine(GetPreferenceFolder(), name + FILE_EXTENSION);
            Load();
        }

        /// <summary>
        /// The folder holding every preference document: the user's application data folder
        /// (%APPDATA% on Windows, $XDG_CONFIG_HOME or ~/.config elsewhere) plus DATA_FOLDER_NAME.
        /// The folder is taken even when it does not exist yet; Open and Commit create it.
        /// </summary>
        public static string GetPreferenceFolder()
        {
            string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData,
                Environment.SpecialFolderOption.DoNotVerify);
            if (string.IsNullOrEmpty(appData))
                appData = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            if (string.IsNullOrEmpty(appData))
                appData = Path.GetTempPath();
            return Path.Combine(appData, DATA_FOLDER_NAME);
        }

        /// <summary>
        /// Makes the document ready for use. When its file exists the saved values are read again
        /// (unless changes are pending) and true is returned. When it does not exist and create is
        /// true, the folder and an empty file are created and true is returned. Otherwise, or when
        /// the file cannot be read or created, false is returned.
        /// </summary>
        public bool Open(bool create)
        {
            lock (_lock)
            {
                try
                {
                    if (System.IO.File.Exists(_path))
                    {
                        if (!_dirty)
                            Load();
                        return true;
                    }

                    if (!create)
                        return false;

                    Directory.CreateDirectory(Path.GetDirectoryName(_path));
                    if (!System.IO.File.Exists(_path))
                        System.IO.File.WriteAllText(_path, "", new UTF8Encoding(false));
                    return true;
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Writes every value to the document's file, creating the folder when needed. The file
        /// is written to a temporary file first and then moved over the old one. Like Android's
        /// commit, a failure does not throw: false is returned and the values stay in memory.
        /// </summary>
        public bool Commit()
        {
            lock (_lock)
            {
                StringBuilder sb = new StringBuilder();
                List<string> keys = new List<string>(_values.Keys);
                keys.Sort(StringComparer.Ordinal);
                foreach (string key in keys)
                {
                    sb.Append(Escape(key)).Append('=').Append(Escape(_values[key])).Append('\n');
                }

                string tempPath = _path + ".tmp";
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(_path));
                    System.IO.File.WriteAllText(tempPath, sb.ToString(), new UTF8Encoding(false));
                    System.IO.File.Move(tempPath, _path, true);
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    try
                    {
                        if (System.IO.File.Exists(tempPath))
                            System.IO.File.Delete(tempPath);
                    }
                    catch (Exception)
                    {
                    }
                    return false;
                }
                _dirty = false;
                return true;
            }
        }

        public bool GetBoolean(string key, bool def)
        {
            string value = GetRaw(key);
            if (value == null)
                return def;

            value = value.Trim();
            if (value.Equals("true", StringComparison.OrdinalIgnoreCase) || value == "1")
                return true;
            if (value.Equals("false", StringComparison.OrdinalIgnoreCase) || value == "0")
                return false;
            return def;
        }

        public int GetInt(string key, int def)
        {
            string value = GetRaw(key);
            if (value == null)
                return def;

            int result;
            if (int.TryParse(value.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out result))
                return result;

            // A value saved as a whole floating point number is still read.
            double d;
            if (double.TryParse(value.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out d) &&
                d >= int.MinValue && d <= int.MaxValue && d == Math.Floor(d))
                return (int)d;

            if (value.Trim().Equals("true", StringComparison.OrdinalIgnoreCase))
                return 1;
            if (value.Trim().Equals("false", StringComparison.OrdinalIgnoreCase))
                return 0;
            return def;
        }

        public float GetFloat(string key, float def)
        {
            string value = GetRaw(key);
            float result;
            if (value != null && float.TryParse(value.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out result))
                return result;
            return def;
        }

        public double GetDouble(string key, double def)
        {
            string value = GetRaw(key);
            double result;
            if (value != null && double.TryParse(value.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out result))
                return result;
            return def;
        }

        public string GetString(string key, string def)
        {
            string value = GetRaw(key);
            return value ?? def;
        }

        /// <summary>
        /// Stores a value in memory; Commit saves it. Numbers are written with the invariant
        /// culture, bools as "true"/"false". A null value (a null string or an unset bool?)
        /// removes the key, so the getters return their default for it.
        /// </summary>
        public void PutValue<T>(string key, T value)
        {
            if (key == null)
                throw new ArgumentNullException("key");

            string text = ToText(value);
            lock (_lock)
            {
                if (text == null)
                    _values.Remove(key);
                else
                    _values[key] = text;
                _dirty = true;
            }
        }

        private static string ToText(object value)
        {
            if (value == null)
                return null;
            if (value is bool)
                return (bool)value ? "true" : "false";
            if (value is float)
                return ((float)value).ToString("R", CultureInfo.InvariantCulture);
            if (value is double)
                return ((double)value).ToString("R", CultureInfo.InvariantCulture);
            if (value is Enum)
                return Convert.ToInt64(value, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture);
            IFormattable formattable = value as IFormattable;
            if (formattable != null)
                return formattable.ToString(null, CultureInfo.InvariantCulture);
            return value.ToString();
        }

        private string GetRaw(string key)
        {
            if (key == null)
                return null;

            lock (_lock)
            {
                string value;
                return _values.TryGetValue(key, out value) ? value : null;
            }
        }

        /// <summary>
        /// Replaces the values in memory with those in the file. A missing or unreadable file
        /// leaves the document empty.
        /// </summary>
        private void Load()
        {
            lock (_lock)
            {
                _values.Clear();
                _dirty = false;
                string text;
                try
                {
                    if (!System.IO.File.Exists(_path))
                        return;
                    text = System.IO.File.ReadAllText(_path, Encoding.UTF8);
                }
                catch (Exception)
                {
                    return;
                }

                foreach (string rawLine in text.Split('\n'))
                {
                    string line = rawLine.EndsWith("\r") ? rawLine.Substring(0, rawLine.Length - 1) : rawLine;
                    if (line.Length == 0)
                        continue;

                    int sep = FindSeparator(line);
                    if (sep <= 0)
                        continue;

                    _values[Unescape(line.Substring(0, sep))] = Unescape(line.Substring(sep + 1));
                }
            }
        }

        /// <summary>
        /// Returns the index of the first '=' not preceded by an escaping backslash, or -1.
        /// </summary>
        private static int FindSeparator(string line)
        {
            for (int i = 0; i < line.Length; i++)
            {
                char c = line[i];
                if (c == '\\')
                    i++;
                else if (c == '=')
                    return i;
            }
            return -1;
        }

        private static string Escape(string s)
        {
            StringBuilder sb = new StringBuilder(s.Length + 8);
            foreach (char c in s)
            {
                switch (c)
                {
                    case '\\':
                        sb.Append("\\\\");
                        break;
                    case '\n':
                        sb.Append("\\n");
                        break;
                    case '\r':
                        sb.Append("\\r");
                        break;
                    case '=':
                        sb.Append("\\=");
                        break;
                    default:
                        sb.Append(c);
                        break;
                }
            }
            return sb.ToString();
        }

        private static string Unescape(string s)
        {
            if (s.IndexOf('\\') < 0)
                return s;

            StringBuilder sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c != '\\' || i + 1 >= s.Length)
                {
                    sb.Append(c);
                    continue;
                }

                char next = s[++i];
                switch (next)
                {
                    case 'n':
                        sb.Append('\n');
                        break;
                    case 'r':
                        sb.Append('\r');
                        break;
                    default:
                        // "\\" and "\=" stand for the character itself.
                        sb.Append(next);
                        break;
                }
            }
            return sb.ToString();
        }
    }
}
