/*
 * Turns a song into display text from a template. SetFormat parses a string such as "%TITLE% -
 * %ARTISTS%" into an ordered list of FormatField parts, and FormatSong walks that list, letting
 * each part append either its literal text or the song value that GetString produces. Names
 * between '%' signs are resolved by GetField against _fieldMap, and against _exFieldMap once
 * SetAllowExtraFields has run, so that call must come before SetFormat. A name followed by ':'
 * opens a conditional block, which ParseComplexField turns into an AdvancedFormatField that uses
 * HasValue to pick the text before or after a '|'. The Join helpers build list values, and
 * GroupOwner and a lazily made MidiFormatter feed the extra fields.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace SelbeVel
{
    public class SongFormatter
    {
        /// <summary>
        /// Codes stored in FormatField.FieldType. SONG_FIELD_NONE marks a literal text part and is
        /// also what GetField returns for an unknown name, which is why every test for a real field
        /// is "greater than SONG_FIELD_NONE".
        /// </summary>
        public const int SONG_FIELD_NONE = -1;
        public const int SONG_FIELD_TITLE = 0;
        public const int SONG_FIELD_ARTISTS = 1;
        public const int SONG_FIELD_ALBUMS = 2;
        public const int SONG_FIELD_GENRES = 3;
        public const int SONG_FIELD_COMPOSERS = 4;
        public const int SONG_FIELD_SOURCE_TYPES = 5;
        public const int SONG_FIELD_CUSTOM_GROUPS = 6;
        public const int SONG_FIELD_KEYS = 7;
        public const int SONG_FIELD_SIGNATURES = 8;
        public const int SONG_FIELD_CUSTOM = 9;
        public const int SONG_FIELD_CUSTOM_2 = 10;
        public const int SONG_FIELD_TEMPOS = 11;
        public const int SONG_FIELD_DIFFICULTY = 12;
        public const int SONG_FIELD_DURATION = 13;
        public const int SONG_FIELD_RATING = 14;
        public const int SONG_FIELD_YEARS = 15;
        public const int SONG_FIELD_COLLECTIONS = 16;
        public const int SONG_FIELD_PAGE_ORDER = 17;
        public const int SONG_FIELD_FILE_NAMES = 18;
        public const int SONG_FIELD_FILE_PATHS = 19;
        public const int SONG_FIELD_AUDIO_NAMES = 20;
        public const int SONG_FIELD_AUDIO_PATHS = 21;
        public const int SONG_FIELD_AUDIO_TITLES = 22;
        public const int SONG_FIELD_AUDIO_DURATIONS = 23;
        public const int SONG_FIELD_FILE_COUNT = 24;
        public const int SONG_FIELD_SONG_CREATION_DATE = 25;
        public const int SONG_FIELD_SONG_LAST_MODIFIED = 26;
        public const int SONG_FIELD_FILES_LAST_MODIFIED = 27;
        public const int SONG_FIELD_SONG_ID = 28;

        // Extra song fields
        public const int EX_SONG_FIELD_CAPO = 30;
        public const int EX_SONG_FIELD_SETLIST_NOTES = 31;
        public const int EX_SONG_FIELD_SONG_NOTES = 32;
        public const int EX_SONG_FIELD_MIDI_COMMANDS = 33;

        /// <summary>
        /// Names as written between '%' signs or inside ${...}. They are matched exactly and
        /// case-sensitively, because _fieldMap uses the default string comparer.
        /// </summary>
        public const string SONG_TITLE_FNAME = "TITLE";
        public const string SONG_ARTISTS_FNAME = "ARTISTS";
        public const string SONG_ALBUMS_FNAME = "ALBUMS";
        public const string SONG_GENRES_FNAME = "GENRES";
        public const string SONG_COMPOSERS_FNAME = "COMPOSERS";
        public const string SONG_SOURCE_TYPES_FNAME = "SOURCE_TYPES";
        public const string SONG_CUSTOM_GROUPS_FNAME = "CUSTOM_GROUPS";
        public const string SONG_KEYS_FNAME = "KEYS";
        public const string SONG_SIGNATURES_FNAME = "SIGNATURES";
        public const string SONG_CUSTOM_FNAME = "CUSTOM";
        public const string SONG_CUSTOM2_FNAME = "CUSTOM2";
        public const string SONG_TEMPOS_FNAME = "TEMPOS";
        public const string SONG_DIFFICULTY_FNAME = "DIFFICULTY";
        public const string SONG_DURATION_FNAME = "DURATION";
        public const string SONG_PAGES_FNAME = "PAGES";
        public const string SONG_RATING_FNAME = "RATING";
        public const string SONG_YEARS_FNAME = "YEARS";
        public const string SONG_COLLECTIONS_FNAME = "COLLECTIONS";
        public const string SONG_PAGE_ORDER_FNAME = "PAGE_ORDER";
        public const string SONG_FILE_NAMES_FNAME = "FILE_NAMES";
        public const string SONG_FILE_PATHS_FNAME = "FILE_PATHS";
        public const string SONG_AUDIO_NAMES_FNAME = "AUDIO_NAMES";
        public const string SONG_AUDIO_PATHS_FNAME = "AUDIO_PATHS";
        public const string SONG_AUDIO_TITLES_FNAME = "AUDIO_TITLES";
        public const string SONG_AUDIO_DURATIONS_FNAME = "AUDIO_DURATIONS";
        public const string SONG_FILE_COUNT_FNAME = "FILE_COUNT";
        public const string SONG_CREATION_DATE_FNAME = "CREATION_DATE";
        public const string SONG_LAST_MODIFIED_FNAME = "SONG_LAST_MOD";
        public const string SONG_FILES_LAST_MODIFIED_FNAME = "FILES_LAST_MOD";
        public const string SONG_SONG_ID_FNAME = "SONG_ID";

        /// <summary>
        /// These names are recognised only after SetAllowExtraFields has put them into _exFieldMap.
        /// </summary>
        public const string EX_SONG_CAPO_FNAME = "CAPO";
        public const string EX_SONG_SETLIST_NOTES_FNAME = "SETLIST_NOTES";
        public const string EX_SONG_NOTES_FNAME = "SONG_NOTES";
        public const string EX_SONG_MIDI_COMMANDS_FNAME = "MIDI_COMMANDS";

        /// <summary>
        /// Inside a conditional block, ${VALUE} stands for the block's own field. Any text after
        /// VALUE and before the '}' becomes that part's list separator, so ${VALUE / } joins
        /// artists with " / ".
        /// </summary>
        public const string VALUE_STRING = "VALUE";

        /// <summary>
        /// Used when a part has no ValueDelim of its own, and always used for tempos.
        /// </summary>
        public const string DEFAULT_VALUE_DELIM = ", ";

        /// <summary>
        /// Filled once by the constructor and never changed afterwards.
        /// </summary>
        private Dictionary<string, int> _fieldMap = new Dictionary<string, int>();
        /// <summary>
        /// Stays null until SetAllowExtraFields runs. GetField tests _allowExFields first, so the
        /// null map is never read.
        /// </summary>
        private Dictionary<string, int> _exFieldMap;

        /// <summary>
        /// The parsed template in output order. Each SetFormat call rebuilds it from scratch.
        /// </summary>
        private List<FormatField> _fields = new List<FormatField>();
        /// <summary>
        /// Reused by every FormatSong call, which holds a lock on it.
        /// </summary>
        StringBuilder _builder = new StringBuilder();

        public SongFormatter()
        {
            InitializeMap();
        }

        private void InitializeMap()
        {
            _fieldMap[SONG_TITLE_FNAME] = SONG_FIELD_TITLE;
            _fieldMap[SONG_ARTISTS_FNAME] = SONG_FIELD_ARTISTS;
            _fieldMap[SONG_ALBUMS_FNAME] = SONG_FIELD_ALBUMS;
            _fieldMap[SONG_GENRES_FNAME] = SONG_FIELD_GENRES;
            _fieldMap[SONG_COMPOSERS_FNAME] = SONG_FIELD_COMPOSERS;
            _fieldMap[SONG_SOURCE_TYPES_FNAME] = SONG_FIELD_SOURCE_TYPES;
            _fieldMap[SONG_CUSTOM_GROUPS_FNAME] = SONG_FIELD_CUSTOM_GROUPS;
            _fieldMap[SONG_KEYS_FNAME] = SONG_FIELD_KEYS;
            _fieldMap[SONG_SIGNATURES_FNAME] = SONG_FIELD_SIGNATURES;
            _fieldMap[SONG_CUSTOM_FNAME] = SONG_FIELD_CUSTOM;
            _fieldMap[SONG_CUSTOM2_FNAME] = SONG_FIELD_CUSTOM_2;
            _fieldMap[SONG_TEMPOS_FNAME] = SONG_FIELD_TEMPOS;
            _fieldMap[SONG_DIFFICULTY_FNAME] = SONG_FIELD_DIFFICULTY;
            _fieldMap[SONG_DURATION_FNAME] = SONG_FIELD_DURATION;
            _fieldMap[SONG_RATING_FNAME] = SONG_FIELD_RATING;
            _fieldMap[SONG_YEARS_FNAME] = SONG_FIELD_YEARS;
            _fieldMap[SONG_COLLECTIONS_FNAME] = SONG_FIELD_COLLECTIONS;
            _fieldMap[SONG_PAGE_ORDER_FNAME] = SONG_FIELD_PAGE_ORDER;
            _fieldMap[SONG_FILE_NAMES_FNAME] = SONG_FIELD_FILE_NAMES;
            _fieldMap[SONG_FILE_PATHS_FNAME] = SONG_FIELD_FILE_PATHS;
            _fieldMap[SONG_AUDIO_NAMES_FNAME] = SONG_FIELD_AUDIO_NAMES;
            _fieldMap[SONG_AUDIO_PATHS_FNAME] = SONG_FIELD_AUDIO_PATHS;
            _fieldMap[SONG_AUDIO_TITLES_FNAME] = SONG_FIELD_AUDIO_TITLES;
            _fieldMap[SONG_AUDIO_DURATIONS_FNAME] = SONG_FIELD_AUDIO_DURATIONS;
            _fieldMap[SONG_FILE_COUNT_FNAME] = SONG_FIELD_FILE_COUNT;
            _fieldMap[SONG_CREATION_DATE_FNAME] = SONG_FIELD_SONG_CREATION_DATE;
            _fieldMap[SONG_LAST_MODIFIED_FNAME] = SONG_FIELD_SONG_LAST_MODIFIED;
            _fieldMap[SONG_FILES_LAST_MODIFIED_FNAME] = SONG_FIELD_FILES_LAST_MODIFIED;
            _fieldMap[SONG_SONG_ID_FNAME] = SONG_FIELD_SONG_ID;
        }

        /// <summary>
        /// One part of a parsed template. With FieldType SONG_FIELD_NONE it is literal text held in
        /// Value; otherwise it is a song field whose text comes from GetString, with list items
        /// joined by ValueDelim.
        /// </summary>
        protected class FormatField
        {
            /// <summary>
            /// Back-reference needed because GetString and HasValue are instance methods that read
            /// GroupOwner and _midiFormatter.
            /// </summary>
            protected SongFormatter _formatter;
            public int FieldType { get; set; }
            public string Value { get; set; }
            public string ValueDelim { get; set; }
            public FormatField(SongFormatter formatter, int field, string value)
            {
                FieldType = field;
                Value = value;
                _formatter = formatter;
            }

            /// <summary>
            /// Literal parts are written even when song is null. Field parts write nothing for a
            /// null song or an empty result, so a missing field leaves only its surrounding
            /// literals.
            /// </summary>
            public virtual void Append(StringBuilder builder, Song song)
            {
                if (FieldType == SONG_FIELD_NONE)
                {
                    builder.Append(Value);
                    return;
                }
                if (song != null)
                {
                    string value = _formatter.GetString(song, this);
                    if (value != null && value.Length > 0)
                    {
                        builder.Append(value);
                    }
                }
            }
        }

        /// <summary>
        /// SetFormat calls this first, so a new template replaces the old parts instead of being
        /// added after them.
        /// </summary>
        public void Clear()
        {
            _fields.Clear();
        }

        /// <summary>
        /// Enables the four extra names for later SetFormat calls. In a template parsed before this
        /// call, those names stay literal text, or are dropped if they sat inside ${...}. A second
        /// call does nothing.
        /// </summary>
        public void SetAllowExtraFields()
        {
            if (!_allowExFields)
            {
                _allowExFields = true;
                _exFieldMap = new Dictionary<string, int>();
                _exFieldMap[EX_SONG_CAPO_FNAME] = EX_SONG_FIELD_CAPO;
                _exFieldMap[EX_SONG_SETLIST_NOTES_FNAME] = EX_SONG_FIELD_SETLIST_NOTES;
                _exFieldMap[EX_SONG_NOTES_FNAME] = EX_SONG_FIELD_SONG_NOTES;
                _exFieldMap[EX_SONG_MIDI_COMMANDS_FNAME] = EX_SONG_FIELD_MIDI_COMMANDS;
            }
        }

        /// <summary>
        /// A conditional block. _ifExistsList holds the parts before the top-level '|' and
        /// _ifNotExistsList the parts after it; the second list is null when the block text
        /// contained no '|' anywhere.
        /// </summary>
        private class AdvancedFormatField : FormatField
        {
            List<FormatField> _ifExistsList;
            List<FormatField> _ifNotExistsList;
            public AdvancedFormatField(SongFormatter formatter, int field, string value, List<FormatField> ifExistsList, List<FormatField> ifNotExistsList) :
                base(formatter, field, value)
            {
                _ifExistsList = ifExistsList;
                _ifNotExistsList = ifNotExistsList;
            }

            /// <summary>
            /// When an else list exists, exactly one of the two lists is written; without one,
            /// nothing is written if HasValue is false. For "%ARTISTS:by ${VALUE}|no artist%", a
            /// song whose Artists is null gives "no artist". HasValue reads song members for most
            /// field types.
            /// </summary>
            public override void Append(StringBuilder builder, Song song)
            {
                List<FormatField> list = null;
                if (_ifNotExistsList != null)
                {
                    if (_formatter.HasValue(song, this))
                    {
                        list = _ifExistsList;
                    }
                    else
                    {
                        list = _ifNotExistsList;
                    }
                }
                else if (_formatter.HasValue(song, this))
                {
                    list = _ifExistsList;
                }

                if (list != null) {
                    foreach (FormatField field in list)
                    {
                        field.Append(builder, song);
                    }
                }
            }
        }

        /// <summary>
        /// Parses a block body into an exists list and a not-exists list, then adds a single
        /// AdvancedFormatField for fieldType to parentList. At the root, startingIndex is the
        /// body's offset in the whole template, so the result is the absolute index of the closing
        /// '%'. In "%ARTISTS:by ${VALUE}|none%" the body starts at 9 and its '%' is 16 into it, so
        /// 25 is returned. Nested calls ignore the result.
        /// </summary>
        protected int ParseComplexField(int fieldType, string formatStr, int startingIndex, List<FormatField> parentList, bool isRoot)
        {
            int formatStrLen;
            // If root and the length needs to be reset,
            // need to trim the formatStr since it'll have extra data at the end.
            if (isRoot)
            {
                // The first '%' ends a root body, so the body can never contain a '%'. If there is
                // no '%' or the body is empty, -1 is returned and SetFormat stops parsing.
                formatStrLen = formatStr.IndexOf('%');
                if (formatStrLen <= 0)
                {
                    return -1;
                }
                formatStr = formatStr.Substring(0, formatStrLen);
            }
            else
            {
                formatStrLen = formatStr.Length;
            }

            List<FormatField> exists = new List<FormatField>();
            // Created whenever a '|' appears anywhere in the body, even one nested inside ${...}.
            // A block whose only '|' is nested therefore gets an empty else list, which writes
            // nothing, just as a null list would.
            List<FormatField> notExists = formatStr.IndexOf('|') >= 0 ? new List<FormatField>() : null;
            // Holds pending literal text, or the inner text of a ${...} until its closing '}'.
            StringBuilder extra = new StringBuilder(formatStr.Length);

            // Depth of ${ nesting. Only at depth 0 does a '|' split the lists, and only the return
            // to depth 0 turns the collected text into a part.
            int braceOpens = 0;
            List<FormatField> curList = exists;
            for (int i = 0, iLen = formatStr.Length; i < iLen; i++)
            {
                char c = formatStr[i];
                // A '$' starts an expansion only when a '{' follows it. A first-level ${ flushes
                // pending literal text and skips the '{'. A nested ${ stays in the text for the
                // recursive parse, and its '{' is copied on the next pass.
                if (c == '$')
                {
                    if (i + 1 < formatStrLen)
                    {
                        if (formatStr[i + 1] == '{')
                        {
                            ++braceOpens;
                            // Found string start tag, skip and start expansion
                            if (braceOpens == 1)
                            {
                                ++i;
                                if (extra.Length > 0)
                                {
                                    curList.Add(new FormatField(this, SONG_FIELD_NONE, extra.ToString()));
                                    extra.Length = 0;
                                }
                            }
                            else
                            {
                                // Nested string expansion
                                extra.Append(c);
                            }
                        }
                        else
                        {
                            extra.Append(c);
                        }
                    }
                    else
                    {
                        // A '$' at the very end is kept as literal text.
                        extra.Append(c);
                        break;
                    }
                    continue;
                }
                // Only the first top-level '|' switches to the else list; any later '|', and any
                // inside ${...}, stays as text.
                if (c == '|')
                {
                    // Only split if we are in the root string
                    if (braceOpens == 0 && notExists != null && curList != notExists)
                    {
                        if (extra.Length > 0)
                        {
                            curList.Add(new FormatField(this, SONG_FIELD_NONE, extra.ToString()));
                            extra.Length = 0;
                        }
                        curList = notExists;
                    }
                    else
                    {
                        extra.Append(c);
                    }
                    continue;
                }
                // A '}' outside any expansion falls through and is kept as literal text.
                if (c == '}')
                {
                    if (braceOpens > 0)
                    {
                        // Expand all things in extra to a field.
                        --braceOpens;
                        if (braceOpens <= 0)
                        {
                            string s = extra.ToString();

                            // ${VALUE; } sets ValueDelim to "; ", while a bare ${VALUE} leaves it
                            // null so the default ", " applies.
                            if (s.StartsWith(VALUE_STRING))
                            {
                                FormatField tmp = new FormatField(this, fieldType, null);
                                if (s.Length > VALUE_STRING.Length)
                                {
                                    tmp.ValueDelim = s.Substring(VALUE_STRING.Length);
                                }
                                curList.Add(tmp);
                            }
                            else
                            {
                                // ${SETTER:body} nests another conditional block for SETTER's
                                // field inside the current list. An unknown setter, or a ':' at
                                // position 0, drops the whole expansion.
                                int delimIndex = s.IndexOf(':');
                                if (delimIndex > 0 && delimIndex < formatStrLen)
                                {
                                    // The field can be either complex (SETTER : VALUE {} ) | or just a value (FIELD).
                                    // If SETTER is followed by a colon, then that means we are saying
                                    // put VALUE{} inside FIELD.
                                    string setter = s.Substring(0, delimIndex);
                                    int field = GetField(setter);

                                    if (field > SONG_FIELD_NONE)
                                    {
                                        ParseComplexField(field, s.Substring(delimIndex + 1),
                                            delimIndex + 1, curList, false);
                                    }
                                }
                                else
                                {
                                    // ${NAME} becomes a plain field part; an unknown name produces
                                    // nothing.
                                    int field = GetField(s);
                                    if (field > SONG_FIELD_NONE)
                                    {
                                        curList.Add(new FormatField(this, field, null));
                                    }
                                }
                            }
                            // The text is cleared whether or not a part was added, so an
                            // unrecognised expansion leaves no text behind.
                            extra.Length = 0;
                        }
                        else
                        {
                            extra.Append(c);
                        }
                        continue;
                    }
                }
                extra.Append(c);
            }

            // Make sure there is nothing left in the extra string.
            if (extra.Length > 0)
            {
                // Text after the last expansion, including whatever followed an unclosed ${,
                // becomes a literal in the current list.
                curList.Add(new FormatField(this, SONG_FIELD_NONE, extra.ToString()));
            }
            // The block's own parts live only in its two lists; parentList receives just this
            // wrapper.
            parentList.Add(new AdvancedFormatField(this, fieldType, null, exists, notExists));

            return formatStrLen + startingIndex;
        }

        /// <summary>
        /// Splits formatStr into literal and field parts by scanning for pairs of '%'.
        /// nextOpenCurlyBraceIndex holds the '%' that closed the previous token (-1 before the
        /// first), and each pass searches after it. "50% off %TITLE%" gives the literal "50", then
        /// the literal "% off " because " off " is not a field name, then the title field.
        /// </summary>
        public void SetFormat(string formatStr)
        {
            int i;
            int nextOpenCurlyBraceIndex = -1;
            Clear();

            while (true)
            {
                try
                {
                    // Find left bracket
                    i = formatStr.IndexOf('%', nextOpenCurlyBraceIndex + 1);

                    //  Check if there's a left bracket after the next open curly brace
                    if (i >= 0)
                    {
                        // Grab string if within bounds of outer loop
                        if (nextOpenCurlyBraceIndex + 1 < i)
                        {
                            // Text between the previous closing '%' and this opening one is
                            // literal; on the first pass it runs from the start of the string.
                            if (nextOpenCurlyBraceIndex >= 0)
                            {
                                _fields.Add(new FormatField(this, SONG_FIELD_NONE,
                                    CommonUtils.SubstringEx(formatStr, nextOpenCurlyBraceIndex + 1, i)));
                            }
                            else
                            {
                                _fields.Add(new FormatField(this, SONG_FIELD_NONE,
                                    CommonUtils.SubstringEx(formatStr, 0, i)));
                            }
                        }
                        // Always update the last "outer loop" found pointer here.
                        // If we do it outside (after, say, grabbing a string), we could end up in a situation
                        // where we try to grab the above string and we end up doing nothing because
                        // our check to end this outer loop interrupts it (because there are no more open curly braces),
                        // and then we hit the outer loop again and try to add the ">%}LISHER%}" part of the string again.
                        nextOpenCurlyBraceIndex = formatStr.IndexOf('%', i + 1);
                    }
                    else
                    {
                        // Grab string instead
                        if (nextOpenCurlyBraceIndex + 1 < formatStr.Length)
                        {
                            // No opening '%' remains, so the tail of the string is literal.
                            _fields.Add(new FormatField(this, SONG_FIELD_NONE,
                                formatStr.Substring(nextOpenCurlyBraceIndex + 1)));
                        }
                        break;
                    }

                    // No open curly brace, check other case
                    if (nextOpenCurlyBraceIndex < 0)
                    {
                        // Grab string instead
                        if (i < formatStr.Length)
                        {
                            // An opening '%' with no partner, together with everything after it,
                            // stays literal.
                            _fields.Add(new FormatField(this, SONG_FIELD_NONE, formatStr.Substring(i)));
                        }
                        break;
                    }


                    // The " +1"s below were added to fix the %} case.
                    // Technically, we shouldn't allow for a right bracket if the human didn't specify a field but
                    // it's not important to makeString work anymore
                    // because the person "demarcated" the field with the close bracket.
                    if (nextOpenCurlyBraceIndex > i + 1)
                    {
                        // A ':' before the closing '%' marks a conditional block. If the text
                        // before the ':' is not a field name, the token is handled as a plain name
                        // below and usually ends up literal.
                        int complexIndex = formatStr.IndexOf(':', i + 1);

                        if (complexIndex > 0 && complexIndex < nextOpenCurlyBraceIndex)
                        {
                            string tmp = CommonUtils.SubstringEx(formatStr, i + 1, complexIndex);
                            int field = GetField(tmp);

                            if (field > SONG_FIELD_NONE)
                            {
                                // The loop resumes after the block's closing '%'. A -1 result,
                                // from an empty body such as "%ARTISTS:%", ends parsing and leaves
                                // the rest of the string unparsed.
                                nextOpenCurlyBraceIndex = ParseComplexField(field,
                                    formatStr.Substring(complexIndex + 1),
                                    complexIndex + 1, _fields, true);
                                if (nextOpenCurlyBraceIndex >= 0)
                                {
                                    continue;
                                }
                                break;
                            }
                        }

                        // A plain token such as %TITLE%.
                        int fieldIndex = GetField(CommonUtils.SubstringEx(formatStr, i + 1, nextOpenCurlyBraceIndex));

                        // If the ending test fails, just handle it like a normal string.
                        if (fieldIndex <= SONG_FIELD_NONE)
                        {
                            // For an unknown name, the opening '%' and its text become literal.
                            // Stepping back one makes the closing '%' the opening of the next
                            // search, which is how "50% off %TITLE%" still finds the title.
                            _fields.Add(new FormatField(this, SONG_FIELD_NONE,
                                CommonUtils.SubstringEx(formatStr, i, nextOpenCurlyBraceIndex)));
                            --nextOpenCurlyBraceIndex;
                            // Revert; backtrack to previous search; retest
                            continue;
                        }
                        else
                        {
                            _fields.Add(new FormatField(this, fieldIndex, null));
                        }
                    }
                    else
                    {
                        // For "%%", the first '%' becomes literal and the second is retried as an
                        // opening, so "%%TITLE%" gives "%" followed by the title.
                        _fields.Add(new FormatField(this, SONG_FIELD_NONE, "%"));
                        --nextOpenCurlyBraceIndex;
                        continue;
                    }
                }
                catch (Exception)
                {
                    // On any exception, the unparsed rest is kept as literal text and parsing
                    // stops. The whole string is kept if the failure came before the first '%'
                    // pair was read.
                    if (nextOpenCurlyBraceIndex == -1)
                    {
                        _fields.Add(new FormatField(this, SONG_FIELD_NONE, formatStr));
                    }
                    else if (nextOpenCurlyBraceIndex + 1 < formatStr.Length)
                    {
                        _fields.Add(new FormatField(this, SONG_FIELD_NONE,
                            formatStr.Substring(nextOpenCurlyBraceIndex + 1)));
                    }
                    break;
                }
            }
        }

        /// <summary>
        /// Checks the extra names only when they are enabled. Both lookups are exact and
        /// case-sensitive, and SONG_FIELD_NONE means not found.
        /// </summary>
        private int GetField(string fieldName)
        {
            int val = SONG_FIELD_NONE;
            if (_fieldMap.TryGetValue(fieldName, out val))
            {
                return val;
            }
            if (!_allowExFields ||
                !_exFieldMap.TryGetValue(fieldName, out val))
            {
                return SONG_FIELD_NONE;
            }

            return val;
        }

        /// <summary>
        /// Produces the text for one field part. List fields pass the part's ValueDelim to the Join
        /// helpers, while tempos always use DEFAULT_VALUE_DELIM. Most cases read song members
        /// directly; FormatField.Append calls this only for a non-null song.
        /// </summary>
        protected string GetString(Song song, FormatField field)
        {
            switch (field.FieldType)
            {
                case SONG_FIELD_NONE:
                    {
                        return field.Value;
                    }
                case SONG_FIELD_TITLE:
                    {
                        return song.Title;
                    }
                case SONG_FIELD_SONG_ID:
                    {
                        return song.SongId.ToString();
                    }
                case SONG_FIELD_ARTISTS:
                    {
                        return Join<Artist>(field.ValueDelim, song.Artists);
                    }
                case SONG_FIELD_ALBUMS:
                    {
                        return Join<Album>(field.ValueDelim, song.Albums);
                    }
                case SONG_FIELD_GENRES:
                    {
                        return Join<Genre>(field.ValueDelim, song.Genres);
                    }
                case SONG_FIELD_COMPOSERS:
                    {
                        return Join<Composer>(field.ValueDelim, song.Composers);
                    }
                case SONG_FIELD_SOURCE_TYPES:
                    {
                        return Join<SourceType>(field.ValueDelim, song.SourceTypes);
                    }
                case SONG_FIELD_CUSTOM_GROUPS:
                    {
                        return Join<CustomGroup>(field.ValueDelim, song.CustomGroups);
                    }
                case SONG_FIELD_KEYS:
                    {
                        return Join<Key>(field.ValueDelim, song.Keys);
                    }
                case SONG_FIELD_SIGNATURES:
                    {
                        return Join<Signature>(field.ValueDelim, song.Signatures);
                    }
                case SONG_FIELD_CUSTOM:
                    {
                        return song.Custom;
                    }
                case SONG_FIELD_CUSTOM_2:
                    {
                        return song.Custom2;
                    }
                case SONG_FIELD_TEMPOS:
                    {
                        return String.Join(DEFAULT_VALUE_DELIM, song.Tempos);
                    }
                // Difficulty is stored from 0, so a stored 2 prints as "3".
                case SONG_FIELD_DIFFICULTY:
                    {
                        // Start difficulty at 1 for the string
                        return (song.Difficulty + 1).ToString();
                    }
                case SONG_FIELD_DURATION:
                    {
                        return song.GetDurationAsString();
                    }
                case SONG_FIELD_RATING:
                    {
                        return song.Rating.ToString();
                    }
                case SONG_FIELD_YEARS:
                    {
                        return Join<Year>(field.ValueDelim, song.Years);
                    }
                case SONG_FIELD_COLLECTIONS:
                    {
                        return Join<Collection>(field.ValueDelim, song.Collections);
                    }
                case SONG_FIELD_PAGE_ORDER:
                    {
                        // Only the first file's page order is shown; a song with no files gives an
                        // empty string.
                        return song.Files.Count > 0 ? song.Files[0].PageOrder.ToString() : "";
                    }
                case SONG_FIELD_FILE_NAMES:
                    {
                        return Join<SongFile>(field.ValueDelim, song.Files, true);
                    }
                case SONG_FIELD_FILE_PATHS:
                    {
                        return Join<SongFile>(field.ValueDelim, song.Files, false);
                    }
                case SONG_FIELD_FILE_COUNT:
                    {
                        return song.Files.Count.ToString();
                    }
                case SONG_FIELD_AUDIO_NAMES:
                    {
                        return Join<AudioFile>(field.ValueDelim, song.AudioFiles, true);
                    }
                case SONG_FIELD_AUDIO_PATHS:
                    {
                        return Join<AudioFile>(field.ValueDelim, song.AudioFiles, false);
                    }
                case SONG_FIELD_AUDIO_TITLES:
                    {
                        return JoinTitles(field.ValueDelim, song.AudioFiles);
                    }
                // Each Duration is integer-divided by 1000 before formatting, so 185999 and 185000
                // both pass 185.
                case SONG_FIELD_AUDIO_DURATIONS:
                    {
                        return JoinDurations(field.ValueDelim, song.AudioFiles);
                    }
                case SONG_FIELD_SONG_CREATION_DATE:
                    {
                        return song.DateCreatedStr;
                    }
                case SONG_FIELD_SONG_LAST_MODIFIED:
                    {
                        return song.LastModifiedStr;
                    }
                case SONG_FIELD_FILES_LAST_MODIFIED:
                    {
                        // Each file's LastModifiedStr, in file order, joined with the part's
                        // separator.
                        List<string> list = new List<string>();
                        foreach (SongFile path in song.Files)
                        {
                            list.Add(path.LastModifiedStr);
                        }
                        return Join(field.ValueDelim, list);
                    }
                // Capo comes from the first file's text settings and only when IsText() is true;
                // any other song gives an empty string.
                case EX_SONG_FIELD_CAPO:
                    {
                        if (song.IsText())
                            return song.Files[0].TextDisplaySettings.Capo.ToString();
                        return "";
                    }
                case EX_SONG_FIELD_SETLIST_NOTES:
                    {
                        // Song must be a part of a setlist, with notes, to display anything.
                        if (GroupOwner != null && GroupOwner.SongNotesMap != null)
                        {
                            // Notes are looked up by song.Id in the setlist held in GroupOwner and
                            // wrapped in line breaks. A missing entry or empty notes gives an
                            // empty string.
                            SetlistSongNotes oSSN = GroupOwner.SongNotesMap.Get(song.Id);
                            if (oSSN != null && !String.IsNullOrEmpty(oSSN.Notes))
                            {
                                return Environment.NewLine + oSSN.Notes + Environment.NewLine;
                            }
                        }
                        return "";
                    }
                case EX_SONG_FIELD_SONG_NOTES:
                    {
                        if (song.Notes != null && !String.IsNullOrEmpty(song.Notes.Notes))
                        {
                            return Environment.NewLine + song.Notes.Notes + Environment.NewLine;
                        }
                        return "";
                    }
                case EX_SONG_FIELD_MIDI_COMMANDS:
                    {
                        // _midiFormatter is created on first use and kept. Commands are joined
                        // with "| ", which is output text and is not parsed as a branch split.
                        if (_midiFormatter == null)
                        {
                            _midiFormatter = new MidiFormatter(false);
                        }
                        StringBuilder sbCmds = new StringBuilder(128);
                        foreach (MidiCommand cmd in song.MidiCommands)
                        {
                            if (sbCmds.Length > 0)
                            {
                                sbCmds.Append("| ");
                            }
                            sbCmds.Append(_midiFormatter.FormatTypeAndValue(cmd));
                        }
                        return sbCmds.ToString();
                    }
                default:
                    {
                        return "";
                    }
            }
        }

        /// <summary>
        /// Decides which branch of a conditional block runs. For list fields it is looser than
        /// GetString: any non-null array counts, even an empty one, so the exists branch can run
        /// with an empty ${VALUE}. Difficulty, rating, page order, file fields and dates always
        /// count, and unknown codes fall through to false.
        /// </summary>
        protected bool HasValue(Song song, FormatField field)
        {
            switch (field.FieldType)
            {
                case SONG_FIELD_NONE:
                    {
                        // Non-empty literal text counts as a value.
                        return field.Value != null && field.Value.Length > 0;
                    }
                case SONG_FIELD_TITLE:
                    {
                        return song.Title.Length > 0;
                    }
                case SONG_FIELD_SONG_ID:
                    {
                        return song.SongId > 0;
                    }
                case SONG_FIELD_ARTISTS:
                    {
                        return song.Artists != null;
                    }
                case SONG_FIELD_ALBUMS:
                    {
                        return song.Albums != null;
                    }
                case SONG_FIELD_GENRES:
                    {
                        return song.Genres != null;
                    }
                case SONG_FIELD_COMPOSERS:
                    {
                        return song.Composers != null;
                    }
                case SONG_FIELD_SOURCE_TYPES:
                    {
                        return song.SourceTypes != null;
                    }
                case SONG_FIELD_CUSTOM_GROUPS:
                    {
                        return song.CustomGroups != null;
                    }
                case SONG_FIELD_KEYS:
                    {
                        return song.Keys != null;
                    }
                case SONG_FIELD_SIGNATURES:
                    {
                        return song.Signatures != null;
                    }
                case SONG_FIELD_CUSTOM:
                    {
                        return song.Custom != null && song.Custom.Length > 0;
                    }
                case SONG_FIELD_CUSTOM_2:
                    {
                        return song.Custom2 != null && song.Custom2.Length > 0;
                    }
                case SONG_FIELD_TEMPOS:
                    {
                        return song.Tempos.Count > 0;
                    }
                case SONG_FIELD_DIFFICULTY:
                    {
                        return true; // 0 - 4, always shows if song exists.
                    }
                case SONG_FIELD_DURATION:
                    {
                        return song.GetDurationAsString().Length > 0;
                    }
                case SONG_FIELD_RATING:
                    {
                        return true; // 0 - 4, always shows if song exists.
                    }
                case SONG_FIELD_YEARS:
                    {
                        return song.Years != null;
                    }
                case SONG_FIELD_COLLECTIONS:
                    {
                        return song.Collections != null;
                    }
                case SONG_FIELD_PAGE_ORDER:
                case SONG_FIELD_FILE_NAMES:
                case SONG_FIELD_FILE_PATHS:
                case SONG_FIELD_FILE_COUNT:
                    {
                        // Always show these.
                        return true;
                    }
                case SONG_FIELD_AUDIO_NAMES:
                case SONG_FIELD_AUDIO_PATHS:
                case SONG_FIELD_AUDIO_TITLES:
                case SONG_FIELD_AUDIO_DURATIONS:
                    {
                        return song.AudioFiles.Count > 0;
                    }
                case SONG_FIELD_SONG_CREATION_DATE:
                case SONG_FIELD_SONG_LAST_MODIFIED:
                case SONG_FIELD_FILES_LAST_MODIFIED:
                    {
                        return true; // Dates are always assigned.
                    }
                case EX_SONG_FIELD_CAPO:
                    {
                        return song.IsText();
                    }
                case EX_SONG_FIELD_SETLIST_NOTES:
                    {
                        // Song must be a part of a setlist, with notes, to display anything.
                        if (GroupOwner != null)
                        {
                            // Notes that are non-null count even when empty, while GetString
                            // prints nothing for empty notes.
                            SetlistSongNotes oSSN = GroupOwner.SongNotesMap.Get(song.Id);
                            if (oSSN != null && oSSN.Notes != null)
                            {
                                return true;
                            }
                        }
                        break;
                    }
                case EX_SONG_FIELD_SONG_NOTES:
                    {
                        if (song.Notes != null)
                        {
                            // Same rule as setlist notes: non-null counts even if empty.
                            return song.Notes.Notes != null;
                        }
                        break;
                    }
                case EX_SONG_FIELD_MIDI_COMMANDS:
                    {
                        if (_midiFormatter == null)
                        {
                            _midiFormatter = new MidiFormatter(false);
                        }
                        // Counts only when the song has at least one MIDI command.
                        return _midiFormatter != null && song.MidiCommands.Count > 0;
                    }
                default:
                    {
                        break;
                    }
            }
            return false;
        }

        /// <summary>
        /// Writes every part in order into the shared _builder and returns the result. The lock
        /// stops two calls on the same instance from mixing their output. With a null song only
        /// literal parts appear, as long as the template has no conditional block.
        /// </summary>
        public string FormatSong(Song song)
        {
            lock (_builder)
            {
                _builder.Clear();
                for (int i = 0, iLen = _fields.Count; i < iLen; i++)
                {
                    _fields[i].Append(_builder, song);
                }
                return _builder.ToString();
            }
        }

        /// <summary>
        /// True only when the template was exactly one title field, as in "%TITLE%". Any literal
        /// text, even a trailing space, adds a second part and makes this false.
        /// </summary>
        public bool IsTitleOnlyField
        {
            get
            {
                return _fields.Count == 1 && _fields[0].FieldType == SONG_FIELD_TITLE;
            }
        }

        /// <summary>
        /// A null separator means ", ", and a null or empty array gives "". A null element leaves
        /// an empty slot, so A, null, C gives "A, , C". The capacity is only a starting size for
        /// the builder.
        /// </summary>
        public static string Join<T>(string separator, T[] values) where T : SongGroup
        {
            if (separator == null)
            {
                separator = DEFAULT_VALUE_DELIM;
            }

            if (values == null)
            {
                return "";
            }
            int valLen = values.Length;
            if (valLen == 0)
            {
                return "";
            }

            StringBuilder sb = new StringBuilder(valLen + separator.Length * (valLen - 1));
            sb.Append(values[0] != null ? values[0].ToString() : "");

            for (int i = 1; i < valLen; i++)
            {
                sb.Append(separator).Append(values[i] != null ? values[i].ToString() : "");
            }
            return sb.ToString();
        }

        /// <summary>
        /// Follows the same rules as above for plain strings; a null item appends nothing between
        /// its separators.
        /// </summary>
        public static string Join(string separator, List<string> values)
        {
            if (separator == null)
            {
                separator = DEFAULT_VALUE_DELIM;
            }

            if (values == null)
            {
                return "";
            }
            int valLen = values.Count;
            if (valLen == 0)
            {
                return "";
            }

            StringBuilder sb = new StringBuilder(valLen + separator.Length * (valLen - 1));
            sb.Append(values[0]);

            for (int i = 1; i < valLen; i++)
            {
                sb.Append(separator).Append(values[i]);
            }
            return sb.ToString();
        }

        /// <summary>
        /// isName selects each file's Name; otherwise each file's Path is used.
        /// </summary>
        public static string Join<T>(string separator, List<T> values, bool isName) where T : FilePath
        {
            if (separator == null)
            {
                separator = DEFAULT_VALUE_DELIM;
            }

            if (values == null)
            {
                return "";
            }
            int valLen = values.Count;
            if (valLen == 0)
            {
                return "";
            }

            StringBuilder sb = new StringBuilder(valLen + separator.Length * (valLen - 1));
            if (isName)
            {
                sb.Append(values[0].Name);
            }
            else
            {
                sb.Append(values[0].Path);
            }

            for (int i = 1; i < valLen; i++)
            {
                if (isName)
                {
                    sb.Append(separator).Append(values[i].Name);
                }
                else
                {
                    sb.Append(separator).Append(values[i].Path);
                }
            }
            return sb.ToString();
        }


        /// <summary>
        /// Joins audio titles in list order, with the same null and empty rules as the other Join
        /// helpers.
        /// </summary>
        public static string JoinTitles(string separator, List<AudioFile> values)
        {
            if (separator == null)
            {
                separator = DEFAULT_VALUE_DELIM;
            }

            if (values == null)
            {
                return "";
            }
            int valLen = values.Count;
            if (valLen == 0)
            {
                return "";
            }

            StringBuilder sb = new StringBuilder(valLen + separator.Length * (valLen - 1));
            sb.Append(values[0].Title);

            for (int i = 1; i < valLen; i++)
            {
                sb.Append(separator).Append(values[i].Title);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Converts each audio duration through TimeUtils after the same integer division by 1000
        /// used in GetString.
        /// </summary>
        public static string JoinDurations(string separator, List<AudioFile> values)
        {
            if (separator == null)
            {
                separator = DEFAULT_VALUE_DELIM;
            }

            if (values == null)
            {
                return "";
            }
            int valLen = values.Count;
            if (valLen == 0)
            {
                return "";
            }

            StringBuilder sb = new StringBuilder(valLen + separator.Length * (valLen - 1));
            sb.Append(TimeUtils.GetDurationAsString(values[0].Duration / 1000));

            for (int i = 1; i < valLen; i++)
            {
                sb.Append(separator).Append(TimeUtils.GetDurationAsString(values[i].Duration / 1000));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Shared by GetString and HasValue, and created the first time either one needs the MIDI
        /// field.
        /// </summary>
        private MidiFormatter _midiFormatter;

        /// <summary>
        /// Set once by SetAllowExtraFields and never cleared. GetField reads _exFieldMap only when
        /// this is true.
        /// </summary>
        private bool _allowExFields;

        /// <summary>
        /// Setlist whose per-song notes feed the setlist-notes field. While it is null, that field
        /// prints nothing and its block takes the else branch.
        /// </summary>
        public Setlist GroupOwner { get; set; }
    }
}
