/*
 * Turns a directive name into a number that switch statements can use. Several spellings share one
 * number, so long and short forms are handled alike. A ChordProKeyword keeps the name exactly as
 * it was read. KeywordId looks the name up in KeywordMap on every call, and ToString writes the
 * directive back out in brace form. The dictionary uses the default case-sensitive comparer, so
 * "Title" gives -1 unless the caller has lower-cased the name first.
 */
using System.Collections.Generic;

namespace SelbeVel
{
    /// <summary>
    /// One ChordPro directive as read from a line such as "{title: Amazing Grace}": the directive
    /// name in lower case (Keyword) and its argument (Command, empty when there is none). The
    /// static table maps every directive name the program knows, long and short forms alike, to
    /// one of the KEYWORD_* numbers.
    /// </summary>
    public class ChordProKeyword
    {
        // Metadata, read when the file is loaded (ChordProDocument.ProcessKeyword).
        public const int KEYWORD_TITLE = 0;
        public const int KEYWORD_SUBTITLE = 1;
        public const int KEYWORD_ARTIST = 2;
        public const int KEYWORD_COMPOSER = 3;
        public const int KEYWORD_ALBUM = 4;
        /// <summary>
        /// "a" has its own number, separate from KEYWORD_ALBUM, so a switch on KeywordId must list
        /// both cases to treat them the same.
        /// </summary>
        public const int KEYWORD_ALBUM_SHORT = 5;
        public const int KEYWORD_YEAR = 6;
        public const int KEYWORD_KEY = 7;
        public const int KEYWORD_CAPO = 8;
        public const int KEYWORD_TEMPO = 9;
        public const int KEYWORD_TIME = 10;
        public const int KEYWORD_DURATION = 11;
        public const int KEYWORD_STRUCTURE = 12;
        public const int KEYWORD_CUSTOM_CHORDS = 13;
        public const int KEYWORD_COPYRIGHT = 14;
        public const int KEYWORD_FOOTER = 15;
        public const int KEYWORD_META = 16;

        // Layout, handled while the pages are built (ChordProPage).
        public const int KEYWORD_COMMENT = 17;
        public const int KEYWORD_COMMENT_ITALIC = 18;
        public const int KEYWORD_COMMENT_BOX = 19;
        public const int KEYWORD_START_CHORUS = 20;
        public const int KEYWORD_END_CHORUS = 21;
        /// <summary>
        /// "chorus" is distinct from "start_of_chorus" and "soc", which map to
        /// KEYWORD_START_CHORUS; it is not an alias for starting a chorus block.
        /// </summary>
        public const int KEYWORD_CHORUS = 22;
        public const int KEYWORD_TAB_START = 23;
        public const int KEYWORD_TAB_END = 24;
        /// <summary>
        /// "new_page", "np", "new_physical_page" and "npp" all map here, so a page break and a
        /// physical page break cannot be told apart.
        /// </summary>
        public const int KEYWORD_NEW_PAGE = 25;
        public const int KEYWORD_COLUMN_BREAK = 26;
        public const int KEYWORD_START_ITALIC_LYRICS = 27;
        public const int KEYWORD_END_ITALIC_LYRICS = 28;
        /// <summary>
        /// Named for the font colour, but "textcolour", "textcolor", "fontcolour" and "fontcolor"
        /// all map here; chord colour has its own number, 31.
        /// </summary>
        public const int KEYWORD_META_FONTCOLOR = 29;
        public const int KEYWORD_TRANSPOSE = 30;
        public const int KEYWORD_CHORD_COLOR = 31;

        // Metadata that has no song field: read and dropped (ProcessKeyword's cases 32 and 33).
        public const int KEYWORD_LYRICIST = 32;
        public const int KEYWORD_ARRANGER = 33;

        // More layout directives.
        public const int KEYWORD_START_PART = 34;
        /// <summary>
        /// Verse, bridge and generic part directives all map to KEYWORD_START_PART or
        /// KEYWORD_END_PART, so the kind of section is lost. For example, "sob" and "sov" both give
        /// 34.
        /// </summary>
        public const int KEYWORD_END_PART = 35;
        /// <summary>
        /// The size and font directives (36 to 40) each have exactly one spelling in KeywordMap,
        /// with no short forms.
        /// </summary>
        public const int KEYWORD_TEXT_SIZE = 36;
        public const int KEYWORD_TEXT_FONT = 37;
        public const int KEYWORD_CHORD_SIZE = 38;
        public const int KEYWORD_TAB_SIZE = 39;
        public const int KEYWORD_CHORUS_SIZE = 40;

        /// <summary>
        /// Directive name (lower case) to KEYWORD_* number.
        /// </summary>
        public static Dictionary<string, int> KeywordMap { get; } = new Dictionary<string, int>
        {
            { "title", KEYWORD_TITLE },
            { "t", KEYWORD_TITLE },
            { "subtitle", KEYWORD_SUBTITLE },
            { "st", KEYWORD_SUBTITLE },
            { "su", KEYWORD_SUBTITLE },
            { "artist", KEYWORD_ARTIST },
            { "composer", KEYWORD_COMPOSER },
            { "album", KEYWORD_ALBUM },
            { "a", KEYWORD_ALBUM_SHORT },
            { "year", KEYWORD_YEAR },
            { "key", KEYWORD_KEY },
            { "capo", KEYWORD_CAPO },
            { "tempo", KEYWORD_TEMPO },
            { "time", KEYWORD_TIME },
            { "duration", KEYWORD_DURATION },
            { "structure", KEYWORD_STRUCTURE },
            { "define", KEYWORD_CUSTOM_CHORDS },
            { "chord", KEYWORD_CUSTOM_CHORDS },
            { "copyright", KEYWORD_COPYRIGHT },
            { "footer", KEYWORD_FOOTER },
            { "meta", KEYWORD_META },
            { "lyricist", KEYWORD_LYRICIST },
            { "arranger", KEYWORD_ARRANGER },

            { "comment", KEYWORD_COMMENT },
            { "c", KEYWORD_COMMENT },
            { "highlight", KEYWORD_COMMENT },
            { "comment_italic", KEYWORD_COMMENT_ITALIC },
            { "ci", KEYWORD_COMMENT_ITALIC },
            { "comment_box", KEYWORD_COMMENT_BOX },
            { "cb", KEYWORD_COMMENT_BOX },
            { "start_of_chorus", KEYWORD_START_CHORUS },
            { "soc", KEYWORD_START_CHORUS },
            { "end_of_chorus", KEYWORD_END_CHORUS },
            { "eoc", KEYWORD_END_CHORUS },
            { "chorus", KEYWORD_CHORUS },
            { "start_of_tab", KEYWORD_TAB_START },
            { "sot", KEYWORD_TAB_START },
            { "end_of_tab", KEYWORD_TAB_END },
            { "eot", KEYWORD_TAB_END },
            { "new_page", KEYWORD_NEW_PAGE },
            { "np", KEYWORD_NEW_PAGE },
            { "new_physical_page", KEYWORD_NEW_PAGE },
            { "npp", KEYWORD_NEW_PAGE },
            { "column_break", KEYWORD_COLUMN_BREAK },
            { "colb", KEYWORD_COLUMN_BREAK },
            { "start_of_italic", KEYWORD_START_ITALIC_LYRICS },
            { "soi", KEYWORD_START_ITALIC_LYRICS },
            { "end_of_italic", KEYWORD_END_ITALIC_LYRICS },
            { "eoi", KEYWORD_END_ITALIC_LYRICS },
            { "textcolour", KEYWORD_META_FONTCOLOR },
            { "textcolor", KEYWORD_META_FONTCOLOR },
            { "fontcolour", KEYWORD_META_FONTCOLOR },
            { "fontcolor", KEYWORD_META_FONTCOLOR },
            { "chordcolour", KEYWORD_CHORD_COLOR },
            { "chordcolor", KEYWORD_CHORD_COLOR },
            { "transpose", KEYWORD_TRANSPOSE },
            { "start_of_verse", KEYWORD_START_PART },
            { "sov", KEYWORD_START_PART },
            { "end_of_verse", KEYWORD_END_PART },
            { "eov", KEYWORD_END_PART },
            { "start_of_bridge", KEYWORD_START_PART },
            { "sob", KEYWORD_START_PART },
            { "end_of_bridge", KEYWORD_END_PART },
            { "eob", KEYWORD_END_PART },
            { "start_of_part", KEYWORD_START_PART },
            { "sop", KEYWORD_START_PART },
            { "end_of_part", KEYWORD_END_PART },
            { "eop", KEYWORD_END_PART },
            { "textsize", KEYWORD_TEXT_SIZE },
            { "textfont", KEYWORD_TEXT_FONT },
            { "chordsize", KEYWORD_CHORD_SIZE },
            { "tabsize", KEYWORD_TAB_SIZE },
            { "chorussize", KEYWORD_CHORUS_SIZE },
        };

        /// <summary>
        /// The constructor neither trims nor lower-cases its arguments, so callers must do both
        /// before creating the object, or KeywordId will not match.
        /// </summary>
        public ChordProKeyword(string keyword, string command)
        {
            Keyword = keyword;
            Command = command;
        }

        /// <summary>
        /// The directive name in lower case, e.g. "title" or "soc".
        /// </summary>
        public string Keyword { get; }

        /// <summary>
        /// The trimmed argument, e.g. "Amazing Grace"; empty when the directive has none.
        /// </summary>
        public string Command { get; }

        /// <summary>
        /// The KEYWORD_* number of this directive, or -1 when it is not known.
        /// </summary>
        public int KeywordId
        {
            // The lookup runs on every read and is not cached, so an entry added to KeywordMap
            // later still takes effect.
            get
            {
                int id;
                // The null check comes first because Dictionary.TryGetValue throws on a null key;
                // a null or unknown Keyword gives -1.
                return Keyword != null && KeywordMap.TryGetValue(Keyword, out id) ? id : -1;
            }
        }

        public override string ToString()
        {
            // The directive is written back in the spelling it was read with, not its long form.
            // For example, ("t", "Amazing Grace") gives "{t: Amazing Grace}", while ("soc", "")
            // and ("soc", null) both give "{soc}".
            return string.IsNullOrEmpty(Command) ? "{" + Keyword + "}" : "{" + Keyword + ": " + Command + "}";
        }
    }
}
