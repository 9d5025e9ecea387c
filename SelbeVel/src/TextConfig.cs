/*
 * Holds process-wide display and parsing settings as static fields behind public properties, so
 * all code reads the same values without an instance. HandleChanges copies a PreferenceDocument
 * into them and turns the locale and key-detection strings into the int constants declared below.
 * Its literal fallbacks match the field initializers. The scale behavior, margins and chorus size
 * fall back to their current values instead, so a missing key keeps whatever was set before.
 * EncodingToEnum maps encoding names onto the same ENCODING_* numbers stored in Encoding.
 */
using System;
using Utility;

namespace SelbeVel
{
    /// <summary>
    /// Every member is static, so changing a property affects all readers at once, until
    /// HandleChanges next reassigns it.
    /// </summary>
    public class TextConfig
    {
        /// <summary>
        /// Both start false and are reassigned from the rtl and hide_chord_brackets keys, each with
        /// a default of false, on every HandleChanges call.
        /// </summary>
        public static bool Rtl { get; set; }
        public static bool HideChordBrackets { get; set; }

        /// <summary>
        /// Reads each setting from prefs with a fallback for a missing key. Read order matters only
        /// for tab size, which falls back to the lyrics size read a few lines above it.
        /// </summary>
        public static void HandleChanges(PreferenceDocument prefs)
        {
            _wrapText         = prefs.GetBoolean("wrap_text", true);
            _useMultipleColumns = prefs.GetBoolean("use_two_columns", true);
            _placeChordsAbove = prefs.GetBoolean("place_chords_above", true);
            _useFieldsForSongs = prefs.GetBoolean("use_fields_songs", true);
            _modulateCapoDown = prefs.GetBoolean("modulate_capo_down", true);
            _useOutputDirectives = prefs.GetBoolean("use_output_directives", false);

            _autoSizeFont = prefs.GetBoolean("auto_size_font", false);
            _maxAutoFontSize = 30;
            // The setting is stored as a string and parsed into the field. A negative number such
            // as "-5" is put back to 30 by the check below.
            Int32.TryParse(prefs.GetString("max_auto_font_size", "30"), out _maxAutoFontSize);
            if (_maxAutoFontSize < 0) 
            {
                _maxAutoFontSize = 30;
            };

            // These six reads pass the current value as the fallback. Without the key, each keeps
            // its initializer, or the value left by an earlier call or setter.
            ScaleBehavior = prefs.GetInt("scale_behavior", ScaleBehavior);
            LeftMargin = prefs.GetFloat("left_margin", LeftMargin);
            TopMargin = prefs.GetFloat("top_margin", TopMargin);
            RightMargin = prefs.GetFloat("right_margin", RightMargin);
            BottomMargin = prefs.GetFloat("bottom_margin", BottomMargin);
            ColumnMargin = prefs.GetFloat("column_margin", ColumnMargin);

            HideChordBrackets = prefs.GetBoolean("hide_chord_brackets", false);

            // Matching is exact and case-sensitive. "Last Chord" gives 1 and "Chord Progression"
            // gives 2. Any other string, including the default "First Chord", gives 0.
            string strKeyDetection = prefs.GetString("detect_key_by_str", "First Chord");
            if (strKeyDetection.Equals("Last Chord"))
            {
                _keyDetection = DETECT_KEY_BY_LAST_CHORD;
            }
            else if (strKeyDetection.Equals("Chord Progression"))
            {
                _keyDetection = DETECT_KEY_BY_CHORD_PROGRESSION;
            }
            else
            {
                _keyDetection = DETECT_KEY_BY_FIRST_CHORD;
            }

            // Source and display locales are read from separate keys that accept the same four
            // names. "Default", "Cestina", "Deutsch" and "Scandinavian" map to 0 through 3, and
            // any other string maps to CHORD_LOCALE_DEFAULT.
            switch (prefs.GetString("source_chord_locale_str", "Default"))
            {
                case "Default":
                    SourceChordLocale = CHORD_LOCALE_DEFAULT;
                    break;
                case "Cestina":
                    SourceChordLocale = CHORD_LOCALE_CZECH;
                    break;
                case "Deutsch":
                    SourceChordLocale = CHORD_LOCALE_GERMAN;
                    break;
                case "Scandinavian":
                    SourceChordLocale = CHORD_LOCALE_SCANDINAVIAN;
                    break;
                default:
                    SourceChordLocale = CHORD_LOCALE_DEFAULT;
                    break;
            }

            switch (prefs.GetString("display_chord_locale_str", "Default"))
            {
                case "Default":
                    DisplayChordLocale = CHORD_LOCALE_DEFAULT;
                    break;
                case "Cestina":
                    DisplayChordLocale = CHORD_LOCALE_CZECH;
                    break;
                case "Deutsch":
                    DisplayChordLocale = CHORD_LOCALE_GERMAN;
                    break;
                case "Scandinavian":
                    DisplayChordLocale = CHORD_LOCALE_SCANDINAVIAN;
                    break;
                default:
                    DisplayChordLocale = CHORD_LOCALE_DEFAULT;
                    break;
            }

            _enableEncodingSwitch =  prefs.GetBoolean("enable_encoding_switch", false);
            // text_encoding is read as an int and stored as is. It is expected to hold one of the
            // ENCODING_* numbers, where 0 is UTF-8.
            _encoding =  prefs.GetInt("text_encoding", 0);
            Rtl = prefs.GetBoolean("rtl", false);
            
            // Title size falls back to 20 and the other text kinds to 13, through the DEFAULT_*
            // constants.
            _fontFamily        = prefs.GetInt("font_family", 0);
            _titleSize     = prefs.GetInt("title_size", DEFAULT_TITLE_SIZE);
            _metaSize        = prefs.GetInt("meta_size", DEFAULT_TEXT_SIZE);
            _lyricsSize      = prefs.GetInt("lyrics_size", DEFAULT_TEXT_SIZE);
            _chordsSize      = prefs.GetInt("chords_size", DEFAULT_TEXT_SIZE);
            // Falls back to the lyrics size just read. With tab_size unset and lyrics_size 16,
            // tabs are 16 as well. Moving this line above the lyrics read would make it use the
            // previous lyrics size instead.
            _tabSize         = prefs.GetInt("tab_size", _lyricsSize);
            // Unlike the sizes above, chorus size falls back to its own current value, which
            // starts at 13.
            _chorusSize      = prefs.GetInt("chorus_size", _chorusSize);
            
            // Colors are kept as ints, with Colors.WHITE and Colors.BLACK as the defaults.
            _chordHighlight    = prefs.GetInt("chord_highlight", Colors.WHITE);
            _chordColor        = prefs.GetInt("chord_color", Colors.BLACK);
            _chordStyle        = prefs.GetInt("chord_style", 0);
            
            _showTitle          = prefs.GetBoolean("show_title", true);
            _showMeta              = prefs.GetBoolean("show_meta", true);
            _showChords        = prefs.GetBoolean("show_chords", true);
            _showLyrics      = prefs.GetBoolean("show_lyrics", true);
            _lineSpacing      = prefs.GetFloat("line_spacing", 1.2f);
            
            _numberOfChords      = prefs.GetInt("number_of_chords", 6);
            _showChordCharts      = prefs.GetBoolean("show_chord_charts", true);
            EnableCapo      = prefs.GetBoolean("enable_capo", true);
        }
        
        /// <summary>
        /// Maps an encoding name to its ENCODING_* number by exact, case-sensitive comparison.
        /// Unknown names, including a lower-case "utf-8", return 0, the UTF-8 value. A null
        /// argument throws NullReferenceException because Equals is called on it.
        /// </summary>
        public static int EncodingToEnum(String encoding)
        {
            if (encoding.Equals("UTF-8"))
            {
                return 0;
            }
            if (encoding.Equals("ISO-8859-1"))
            {
                return 2;
            }
            if (encoding.Equals("UTF-16BE"))
            {
                return 3;
            }
            if (encoding.Equals("UTF-16LE"))
            {
                return 4;
            }
            if (encoding.Equals("windows-1251"))
            {
                return 5;
            }
            if (encoding.Equals("windows-1252"))
            {
                return 6;
            }
            if (encoding.Equals("windows-1256"))
            {
                return 7;
            }
            // ASCII is tested last but still returns 1, matching ENCODING_ASCII. The test order
            // has no effect because the names are all distinct.
            if (encoding.Equals("ASCII"))
            {
                return 1;
            }
            return 0;
        }

        /// <summary>
        /// Values that HandleChanges stores in KeyDetection, chosen from the detect_key_by_str
        /// strings.
        /// </summary>
        public const int DETECT_KEY_BY_FIRST_CHORD = 0;
        public const int DETECT_KEY_BY_LAST_CHORD = 1;
        public const int DETECT_KEY_BY_CHORD_PROGRESSION = 2;

        /// <summary>
        /// Short names for the DETECT_KEY_BY_* values, compared with KeyDetection.
        /// </summary>
        public static class KeyDetectionValues
        {
            /// <summary>
            /// These copy the DETECT_KEY_BY_* constants at compile time, so First is 0 and Last is
            /// 1, and they change if those constants change.
            /// </summary>
            public const int First = DETECT_KEY_BY_FIRST_CHORD;
            public const int Last = DETECT_KEY_BY_LAST_CHORD;
        }
        
        /// <summary>
        /// Initial values for the size fields and the fallbacks HandleChanges uses: 20 for the
        /// title and 13 for every other text kind.
        /// </summary>
        public const int DEFAULT_TEXT_SIZE = 13;
        public const int DEFAULT_TITLE_SIZE = 20;
       
        /// <summary>
        /// Numbered to match what EncodingToEnum returns and what text_encoding is expected to
        /// hold.
        /// </summary>
        public const int ENCODING_UTF8 = 0;
        public const int ENCODING_ASCII = 1;
        public const int ENCODING_ISO_8859_1 = 2;
        public const int ENCODING_UTF16BE = 3;
        public const int ENCODING_UTF16LE = 4;
        public const int ENCODING_WINDOWS_1251 = 5;
        public const int ENCODING_WINDOWS_1252 = 6;
        public const int ENCODING_WINDOWS_1256 = 7;

        /// <summary>
        /// Values for SourceChordLocale and DisplayChordLocale, chosen from the locale strings in
        /// HandleChanges.
        /// </summary>
        public const int CHORD_LOCALE_DEFAULT = 0;
        public const int CHORD_LOCALE_CZECH = 1;
        public const int CHORD_LOCALE_GERMAN = 2;
        public const int CHORD_LOCALE_SCANDINAVIAN = 3;

        /// <summary>
        /// Values for ScaleBehavior. The initializer picks SCALE_BEHAVIOR_FONT, and HandleChanges
        /// keeps the current value unless scale_behavior is present.
        /// </summary>
        public const int SCALE_BEHAVIOR_DISABLED = 0;
        public const int SCALE_BEHAVIOR_FONT = 1;
        public const int SCALE_BEHAVIOR_PAGE = 2;

        /// <summary>
        /// Starts true and is reset from enable_capo, whose default is also true, on each
        /// HandleChanges call.
        /// </summary>
        public static bool EnableCapo { get; set; } = true;

        // default values.
        protected static bool _wrapText           = true;
        /// <summary>
        /// These initializers equal the fallbacks in HandleChanges, so the state before the first
        /// call matches a preference document with none of these keys set.
        /// </summary>
        protected static bool _useMultipleColumns = true;
        protected static bool _placeChordsAbove   = true;
        protected static bool _useFieldsForSongs  = true;
        protected static bool _modulateCapoDown   = true;
        protected static bool _useOutputDirectives = false;

        public static int SourceChordLocale { get; set; } = CHORD_LOCALE_DEFAULT;
        public static int DisplayChordLocale { get; set; } = CHORD_LOCALE_DEFAULT;

        /// <summary>
        /// Holds one of the DETECT_KEY_BY_* values.
        /// </summary>
        protected static int _keyDetection = DETECT_KEY_BY_FIRST_CHORD;

        protected static bool _autoSizeFont = false;
        /// <summary>
        /// 30 is also the value restored when max_auto_font_size parses to a negative number.
        /// </summary>
        protected static int _maxAutoFontSize = 30;

        protected static int _encoding    = ENCODING_UTF8;

        // page layout
        public static int ScaleBehavior { get; set; } = SCALE_BEHAVIOR_FONT;
        /// <summary>
        /// Margins start at these values and keep them through HandleChanges while their keys are
        /// absent, because the current value is the fallback.
        /// </summary>
        public static float LeftMargin { get; set; } = 35;
        public static float TopMargin { get; set; } = 25;
        public static float RightMargin { get; set; } = 35;
        public static float BottomMargin { get; set; } = 50;
        public static float ColumnMargin { get; set; } = 40;

        // text style
        protected static int _fontFamily = 0;
        protected static int _titleSize = DEFAULT_TITLE_SIZE;
        protected static int _metaSize = DEFAULT_TEXT_SIZE;
        protected static int _lyricsSize = DEFAULT_TEXT_SIZE;
        protected static int _chordsSize = DEFAULT_TEXT_SIZE;
        protected static int _tabSize = DEFAULT_TEXT_SIZE;
        protected static int _chorusSize = DEFAULT_TEXT_SIZE;
        protected static int _chordHighlight = Colors.WHITE;
        protected static int _chordColor = Colors.BLACK;
        protected static int _chordStyle = 0;

        // visiblity
        protected static bool _showTitle = true;
        protected static bool _showMeta = true;
        protected static bool _showChords = true;
        protected static bool _showLyrics = true;

        // layout
        protected static float _lineSpacing = 1.2f;

        // chord charts
        protected static int _numberOfChords = 6;
        protected static bool _showChordCharts = true;

        // text handling
        protected static bool _enableEncodingSwitch = false;

        /// <summary>
        /// These properties pass straight through to the protected fields with no checks, so any
        /// value set here stands until HandleChanges reassigns it.
        /// </summary>
        public static bool WrapText
        {
            get { return _wrapText; }
            set { _wrapText = value; }
        }

        public static bool UseMultipleColumns
        {
            get { return _useMultipleColumns; }
            set { _useMultipleColumns = value; }
        }

        public static bool PlaceChordsAbove
        {
            get { return _placeChordsAbove; }
            set { _placeChordsAbove = value; }
        }

        public static bool UseFieldsForSongs
        {
            get { return _useFieldsForSongs; }
            set { _useFieldsForSongs = value; }
        }

        /// <summary>
        /// Modulation option.
        ///  If true,  then modulate down.
        ///  If false, then modulate up.
        /// </summary>
        public static bool ModulateCapoDown
        {
            get { return _modulateCapoDown; }
            set { _modulateCapoDown = value; }
        }

        public static bool UseOutputDirectives
        {
            get { return _useOutputDirectives; }
            set { _useOutputDirectives = value; }
        }

        /// <summary>
        /// Returns one of the DETECT_KEY_BY_* values. The setter accepts any int.
        /// </summary>
        public static int KeyDetection
        {
            get { return _keyDetection; }
            set { _keyDetection = value; }
        }

        public static bool AutoSizeFont
        {
            get { return _autoSizeFont; }
            set { _autoSizeFont = value; }
        }
        public static int MaxAutoFontSize
        {
            get { return _maxAutoFontSize; }
            set { _maxAutoFontSize = value; }
        }

        /// <summary>
        /// An ENCODING_* number, on the same scale that EncodingToEnum converts names into.
        /// </summary>
        public static int Encoding
        {
            get { return _encoding; }
            set { _encoding = value; }
        }

        /* text style */

        public static int FontFamily
        {
            get { return _fontFamily; }
            set { _fontFamily = value; }
        }

        public static int TitleSize
        {
            get { return _titleSize; }
            set { _titleSize = value; }
        }

        public static int MetaSize
        {
            get { return _metaSize; }
            set { _metaSize = value; }
        }

        public static int LyricsSize
        {
            get { return _lyricsSize; }
            set { _lyricsSize = value; }
        }

        public static int ChordsSize
        {
            get { return _chordsSize; }
            set { _chordsSize = value; }
        }

        /// <summary>
        /// Unlike the other sizes, its preference fallback is the lyrics size rather than 13.
        /// </summary>
        public static int TabSize
        {
            get { return _tabSize; }
            set { _tabSize = value; }
        }

        public static int ChorusSize
        {
            get { return _chorusSize; }
            set { _chorusSize = value; }
        }

        public static int ChordHighlight
        {
            get { return _chordHighlight; }
            set { _chordHighlight = value; }
        }

        public static int ChordColor
        {
            get { return _chordColor; }
            set { _chordColor = value; }
        }

        public static int ChordStyle
        {
            get { return _chordStyle; }
            set { _chordStyle = value; }
        }

        public static bool ShowTitle
        {
            get { return _showTitle; }
            set { _showTitle = value; }
        }

        public static bool ShowMeta
        {
            get { return _showMeta; }
            set { _showMeta = value; }
        }

        public static bool ShowChords
        {
            get { return _showChords; }
            set { _showChords = value; }
        }

        public static bool ShowLyrics
        {
            get { return _showLyrics; }
            set { _showLyrics = value; }
        }

        public static float LineSpacing
        {
            get { return _lineSpacing; }
            set { _lineSpacing = value; }
        }

        public static int NumberOfChords
        {
            get { return _numberOfChords; }
            set { _numberOfChords = value; }
        }
        
        public static bool ShowChordCharts
        {
            get { return _showChordCharts; }
            set { _showChordCharts = value; }
        }

        public static bool EnableEncodingSwitch
        {
            get { return _enableEncodingSwitch; }
            set { _enableEncodingSwitch = value; }
        }
    }
}
