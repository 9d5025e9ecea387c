using System;

namespace MobileSheetsCompanion
{
    /// <summary>
    /// One field of the batch import's directory format ("%ARTIST%/%ALBUM%/%GENRE%"): the folder
    /// names of an imported file's path fill the fields in order. Field holds the code that
    /// BatchImportDialog.PopulateListFromDirs switches on, Str the token saved in the format.
    /// </summary>
    public class MetadataFormatField
    {
        /// <summary>
        /// The tokens, indexed by field code.
        /// </summary>
        private static readonly string[] TOKENS = new string[]
        {
            "%ARTIST%", "%ALBUM%", "%GENRE%", "%COMPOSER%", "%SOURCE_TYPE%", "%CUSTOM_GROUP%", "%KEY%",
            "%SIGNATURE%", "%CUSTOM%", "%CUSTOM2%", "%YEAR%", "%COLLECTION%", "%SETLIST%"
        };

        private int _field;

        public MetadataFormatField(int field)
        {
            _field = field;
        }

        public int Field
        {
            get { return _field; }
        }

        public string Str
        {
            get { return _field >= 0 && _field < TOKENS.Length ? TOKENS[_field] : ""; }
        }

        public override string ToString()
        {
            return Str;
        }

        /// <summary>
        /// The field code of a token such as "%ARTIST%" (case and surrounding spaces ignored), or
        /// -1 when the token is unknown.
        /// </summary>
        public static int GetField(string token)
        {
            if (token == null)
                return -1;
            token = token.Trim();
            for (int i = 0; i < TOKENS.Length; i++)
            {
                if (string.Equals(TOKENS[i], token, StringComparison.OrdinalIgnoreCase))
                    return i;
            }
            return -1;
        }
    }
}
