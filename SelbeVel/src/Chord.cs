/*
 * Models a chord symbol as a root-note code plus a bit set of modifier flags, parsed from text and
 * rendered again for display. ParseChord walks the string. GetChordNote reads the root through a
 * shared ParseInfo cursor, and a loop then collects modifier flags. Anything the loop cannot read
 * is kept as trailing extra text, or makes the parse fail. Text after a slash is parsed
 * recursively into a linked bass chord. Transform later moves the root by semitones through the
 * lookup tables, picks a sharp or flat spelling and rebuilds the display text while keeping the
 * modifier text as written. Source and display locales change how B, H and minor are read and
 * written.
 */
using System;

namespace SelbeVel
{
    public class Chord
    {
        /// <summary>
        /// Root codes 0 to 16 give each black key two codes, one per spelling, so C_SHARP (1) and
        /// D_FLAT (2) differ. E, F, B and C have one code each, so seventeen codes cover twelve
        /// pitches.
        /// </summary>
        public const sbyte C = 0;
        public const sbyte C_SHARP = 1;
        public const sbyte D_FLAT = 2;
        public const sbyte D = 3;
        public const sbyte D_SHARP = 4;
        public const sbyte E_FLAT = 5;
        public const sbyte E = 6;
        public const sbyte F = 7;
        public const sbyte F_SHARP = 8;
        public const sbyte G_FLAT = 9;
        public const sbyte G = 10;
        public const sbyte G_SHARP = 11;
        public const sbyte A_FLAT = 12;

        public const sbyte A = 13;
        public const sbyte A_SHARP = 14;
        public const sbyte B_FLAT = 15;
        public const sbyte B = 16;
        /// <summary>
        /// Marks a chord with no readable root; such a chord holds only extra text, and Transform
        /// leaves it unchanged.
        /// </summary>
        public const sbyte INVALID = -1;

        /// <summary>
        /// Each modifier below is a single bit, combined with | in ParseChord and tested with
        /// &amp;. ParseChord sets MAJOR on every chord it builds, so its minor chords carry both
        /// MAJOR and MINOR.
        /// </summary>
        public const int MOD_NONE = 0;
        public const int MAJOR = 1;
        public const int MINOR = 2;
        public const int DIMINISHED = 4;
        public const int FLAT_FIFTH = 8;
        public const int DIMINISHED_SEVENTH = 16;
        public const int SHARP_FIFTH = 32;
        public const int NUMBER_CHORD = 64;

        public const int MAJOR_SEVENTH = 128;
        public const int DOMINANT_SEVENTH = 256;
        public const int MAJOR_NINTH = 512;
        public const int DOMINANT_NINTH = 1024;
        public const int FLAT_NINTH = 2048;
        public const int ADD_NINTH = 4096;
        public const int SHARP_NINTH = 8192;
        public const int MAJOR_ELEVENTH = 16384;
        public const int DOMINANT_ELEVENTH = 32768;
        public const int SHARP_ELEVENTH = 65536;
        public const int MAJOR_THIRTEENTH = 131072;
        public const int DOMINANT_THIRTEENTH = 262144;

        public const int SUSPENDED_SECOND = 524288;
        public const int SUSPENDED_FOURTH = 1048576;
        public const int POWER_CHORD = 2097152;

        /// <summary>
        /// The bit just above POWER_CHORD, so multiplying a root code by it in the constructor
        /// packs the root above every modifier bit without overlap.
        /// </summary>
        public const int DIVISION = 0x400000;

        /// <summary>
        /// Chord naming styles for the source and display locales, the same numbers as
        /// TextConfig.CHORD_LOCALE_*: Czech and German read "B" as B flat and "H" as B, and Czech
        /// writes minor as "mi".
        /// </summary>
        public const int DEFAULT_STYLE = TextConfig.CHORD_LOCALE_DEFAULT;
        public const int CZECH_STYLE = TextConfig.CHORD_LOCALE_CZECH;
        public const int GERMAN_STYLE = TextConfig.CHORD_LOCALE_GERMAN;
        public const int SCANDENAVIAN_STYLE = TextConfig.CHORD_LOCALE_SCANDINAVIAN;

        /// <summary>
        /// Names for the modifier flags above, passed as the modifiers of a chord, for example
        /// new Chord(root, Chord.Extension.Minor, ...).
        /// </summary>
        public static class Extension
        {
            public const int Minor = MINOR;
        }

        /// <summary>
        /// Indexed by key code plus 17 for minor keys. True means that key is spelled with sharps.
        /// </summary>
        public static bool[] USES_SHARPS =
        {
            true, true, false, true, true, false, true, false,
            true, false, true, true, false, true, true, false,
            true, false, true, false, false, true, false, true,
            false, true, false, false, true, false, true, true,
            false, true
        };

        /// <summary>
        /// INDEX_LOOKUP turns each of the 17 root codes into a semitone from 0 to 11, counted from
        /// C. SHARP_LOOKUP and FLAT_LOOKUP turn a semitone back into a code with the sharp or the
        /// flat spelling. For example D_FLAT (2) gives semitone 1, which SHARP_LOOKUP spells as
        /// C_SHARP (1) and FLAT_LOOKUP as D_FLAT (2); natural notes get the same code from both
        /// tables.
        /// </summary>
        public static sbyte[] INDEX_LOOKUP = { 0, 1, 1, 2, 3, 3, 4, 5, 6, 6, 7, 8, 8, 9, 10, 10, 11 };
        public static sbyte[] SHARP_LOOKUP = { 0, 1, 3, 4, 6, 7, 8, 10, 11, 13, 14, 16 };
        public static sbyte[] FLAT_LOOKUP = { 0, 2, 3, 5, 6, 7, 9, 10, 12, 13, 15, 16 };

        /// <summary>
        /// Modifier flag bits as passed to the constructor; IsMinor and IsDiminished read them.
        /// </summary>
        private int _modifiers;
        /// <summary>
        /// Bass chord parsed from the text after a slash; its full text is appended to this
        /// chord's, and Transform moves it along with this one.
        /// </summary>
        private Chord _splitChord;
        private sbyte  _rootNote = INVALID;
        /// <summary>
        /// Root and flags packed into one number by the constructor.
        /// </summary>
        private int _chord = -1;
        /// <summary>
        /// Root code before the first Transform that gets past the early return; it is recorded
        /// only once.
        /// </summary>
        private sbyte _originalRoot = INVALID;
        private string _rootStr;
        /// <summary>
        /// Text after the root spelling, such as "m7"; it is kept as written and joined again to
        /// every new root.
        /// </summary>
        private string _modStr;
        private string _chordStr;
        /// <summary>
        /// Text after the recognized part of the chord, appended unchanged to the full text; null
        /// when there is none.
        /// </summary>
        private string _extra;
        /// <summary>
        /// Cached display string returned by FullText and ToString. The constructor and Transform
        /// rebuild it, and the slash branch of ParseChord appends the bass text to it.
        /// </summary>
        private string _fullText;

        private int _sourceLocale;
        private int _displayLocale;
        /// <summary>
        /// Transposition and capo applied by the last Transform; the next call moves only by the
        /// difference from these.
        /// </summary>
        private int _transpose;
        private int _capo;

        /// <summary>
        /// chordStr is the whole chord as written, root included. Its leading root spelling is cut
        /// off to get the modifier text, which is then joined to the root's name in the display
        /// locale.
        /// </summary>
        public Chord(sbyte rootChord, int modifiers, string chordStr, string extra, bool baseChordOnly, int sourceLocale, int displayLocale)
        {
            _sourceLocale = sourceLocale;
            _displayLocale = displayLocale;
            // Rewrites spellings that have no code of their own to the note they sound as, so Cb
            // shows as B and E# as F. Only the text changes; the given root code is used as it is.
            chordStr = chordStr.Replace("Cb", "B").Replace("B#", "C").Replace("E#", "F").Replace("Fb", "E");
            if (displayLocale != 0 || sourceLocale != 0)
            {
                // In the non-default locales, H# is likewise rewritten as C.
                chordStr = chordStr.Replace("H#", "C");
            }
            _rootNote = rootChord;
            _modifiers = modifiers;
            // Example: root D (3) with MINOR (2) gives 2 + 0x400000 * 2.
            _chord = modifiers + DIVISION * (rootChord - 1);
            _chordStr = chordStr;
            _extra = extra;
            BaseChordOnly = baseChordOnly;

            // The locale-free spelling ("Bb", never "B" for B flat) gives the length of the root
            // at the start of chordStr, e.g. 2 for "C#m7", which leaves "m7".
            _rootStr = GetRootNoteStr(_rootNote, true, displayLocale);
            int index = _rootStr.Length;
            // In source locales 1 and 2 a plain "B" means B flat but is one letter long while "Bb"
            // is two, so for "Bm" the modifier text starts at index 1 and stays "m". A 'b' after
            // the B means the text really is "Bb..." and takes the normal path.
            if ((sourceLocale == 1 || sourceLocale == 2) && rootChord == B_FLAT && chordStr[0] == 'B' && (chordStr.Length == 1 || chordStr[1] != 'b'))
            {
                _modStr = _chordStr.Substring(1);
            }
            else if (_chordStr.Length > index)
            {
                // A chord whose text is no longer than its root, such as "C", or the empty text of
                // a rootless chord, gets empty modifier text.
                _modStr = _chordStr.Substring(index);
            }
            else
            {
                _modStr = "";
            }

            // Display locale 1 writes minor as "mi". An "m" at the start followed by something
            // other than 'i' is rewritten, so "m7" gives "mi7". Otherwise an "m" in second place
            // is rewritten, so "(m7" gives "(mi7". In any other case every "m" is replaced, so a
            // lone "m" gives "mi". Text that already holds "mi" is left alone.
            if (((modifiers & MINOR) == MINOR) && displayLocale == 1 && !_modStr.Contains("mi") && _modStr.Length > 0)
            {
                if (_modStr[0] == 'm' && _modStr.Length > 1 && _modStr[1] != 'i')
                {
                    _modStr = "mi" + _modStr.Substring(1);
                }
                else if (_modStr.Length > 2 && _modStr[1] == 'm' && _modStr[2] != 'i')
                {
                    _modStr = _modStr[0] + "mi" + _modStr.Substring(2);
                }
                else
                {
                    _modStr = _modStr.Replace("m", "mi");
                }
            }
            if (displayLocale != 0)
            {
                // Any nonzero display locale rebuilds the chord text from that locale's root name,
                // e.g. root B shown as "H". With the default locale the text stays as written,
                // apart from the rewrites above.
                _rootStr = GetRootNoteStr(_rootNote, false, displayLocale);
                _chordStr = _rootStr + _modStr;
            }
            // A base-only chord keeps its leading slash in front of the text.
            _fullText = BaseChordOnly ? "/" + _chordStr : _chordStr;
            if (extra != null)
            {
                _fullText += extra;
            }
        }

        public string FullText
        {
            get
            {
                return _fullText;
            }
        }

        public sbyte RootNote
        {
            get
            {
                return _rootNote;
            }
        }

        /// <summary>
        /// True when the parsed text started with "/" and more followed; the slash is stripped for
        /// parsing and put back in the full text.
        /// </summary>
        public bool BaseChordOnly { get; private set; }

        /// <summary>
        /// With ignoreLocale false, B flat is written "B" in display locales 1 and 2, and B is
        /// written "H" in every nonzero display locale. Codes outside 0 to 16, INVALID included,
        /// give an empty string.
        /// </summary>
        public static string GetRootNoteStr(sbyte chord, bool ignoreLocale, int dspLoc)
        {
            switch (chord)
            {
                case A_FLAT:
                    return "Ab";
                case A:
                    return "A";
                case A_SHARP:
                    return "A#";
                case B_FLAT:
                    return (!ignoreLocale && (dspLoc == 1|| dspLoc == 2)) ? "B" : "Bb";
                case B:
                    return (!ignoreLocale && dspLoc != 0) ? "H" : "B";
                case C:
                    return "C";
                case C_SHARP:
                    return "C#";
                case D_FLAT:
                    return "Db";
                case D:
                    return "D";
                case D_SHARP:
                    return "D#";
                case E_FLAT:
                    return "Eb";
                case E:
                    return "E";
                case F:
                    return "F";
                case F_SHARP:
                    return "F#";
                case G_FLAT:
                    return "Gb";
                case G:
                    return "G";
                case G_SHARP:
                    return "G#";
            }
            return "";
        }

        /// <summary>
        /// Reads a root note at the start of info._chars and moves info._pos past the letter and
        /// one '#' or 'b'. When the first character is not a note letter it returns INVALID without
        /// moving the cursor; the text must not be empty. A '#' adds one to the code and a 'b'
        /// subtracts one, which lands on the enharmonic code: D then 'b' gives D_FLAT (2), F then
        /// 'b' gives E (6), and C then 'b' becomes B.
        /// </summary>
        public static sbyte GetChordNote(ParseInfo info, int sourceLocale)
        {
            sbyte chord;

            char currentChar = info._chars[0];
            switch (currentChar)
            {
                case 'A':
                    chord = A;
                    break;
                case 'B':
                    chord = B;
                    break;
                case 'C':
                    chord = C;
                    break;
                case 'D':
                    chord = D;
                    break;
                case 'E':
                    chord = E;
                    break;
                case 'F':
                    chord = F;
                    break;
                case 'G':
                    chord = G;
                    break;
                case 'H':
                    // H is read as B only when the source locale is not the default; otherwise it
                    // is not a note.
                    if (sourceLocale != 0)
                    {
                        chord = B;
                        break;
                    }
                    return INVALID;
                default:
                    return INVALID;
            }
            info._pos++;
            // A single-letter chord ends here, with no accidental to read.
            if (info._pos >= info._chars.Length)
            {
                // A lone "B" is B flat in source locales 1 and 2 as well.
                return ((sourceLocale == 1 || sourceLocale == 2) && currentChar == 'B') ? B_FLAT : chord;
            }
            char c = info._chars[info._pos];
            if (c == '#')
            {
                chord++;
                info._pos++;
            }
            else if (c == 'b')
            {
                if (chord == C)
                {
                    chord = B;
                }
                else
                {
                    chord--;
                }
                info._pos++;
            }
            
            // Source locales 1 and 2 read the letter B as Bb.
            if ((sourceLocale == 1 || sourceLocale == 2) && chord == B && currentChar == 'B')
            {
                // Only a bare letter B becomes B flat here. "Bb" is already B_FLAT, and "H" keeps
                // B because the letter read was 'H'.
                chord = B_FLAT;
            }
            return chord;
        }

        /*
         * Returns a Chord object created from the given string.
         * If the string is invalid and allowExtraText is true, 
         * returns a chord containing no notes, all extra text.
         * If the string is invalid and allowExtraText is false,
         * returns null.
         */
        public static Chord ParseChord(string chord, bool allowExtraText, int srcLoc, int dspLoc)
        {
            // Empty input gives null, whatever allowExtraText says.
            int srcLen = chord.Length;
            if (srcLen == 0)
            {
                return null;
            }
            bool baseOnly = false;
            // A lone "/" is not stripped, so it then fails as a root.
            if (chord.StartsWith("/") && srcLen > 1)
            {
                chord = chord.Substring(1);
                srcLen = chord.Length;
                baseOnly = true;
            }

            // The cursor starts at 0, and GetChordNote leaves it just after the root and
            // accidental, where the modifier loop begins.
            ParseInfo info = new ParseInfo(chord, 0);
            sbyte chordNote = GetChordNote(info, srcLoc);

            // Every chord starts with MAJOR set; minor chords add MINOR to it.
            int flags = MAJOR;
            
            if (chordNote == INVALID)
            {
                if (allowExtraText)
                {
                    // With extra text allowed, unreadable input becomes a rootless chord whose
                    // whole text is extra, so "N.C." displays as "N.C.".
                    return new Chord(chordNote, flags, "", chord, baseOnly, srcLoc, dspLoc);
                }
                else
                {
                    return null;
                }
            }
            
            // A bare root such as "F#" has no modifiers.
            if (info._pos >= srcLen)
            {
                return new Chord(chordNote, flags, chord, null, baseOnly, srcLoc, dspLoc);
            }
            
            // Each step reads one character at i and may use more by moving i on. Whatever stops
            // the loop early turns the rest, from the point where it stopped, into extra text, or
            // gives null when extra text is not allowed.
            int i = info._pos;
            while (i < srcLen)
            {
                char c = chord[i++];
                try
                {
                    // An 'm' at the end is minor, "min" is minor, and in source locale 1 "mi" is
                    // minor. "maj" may be followed by 7, 9, 11 or 13, and any other 'm' is minor.
                    if (c == 'm')
                    {
                        if (i >= srcLen)
                        {
                            flags |= MINOR;
                        }
                        else if (chord[i] == 'i' && i + 1 < srcLen && chord[i + 1] == 'n') // "minor"
                        {
                            flags |= MINOR;
                            i += 2;
                        }
                        else if (srcLoc == 1 && chord[i] == 'i') // Locale 1 minor marker
                        {
                            flags |= MINOR;
                            i += 2;
                        }
                        else if (chord[i] == 'a' && i + 1 < srcLen && chord[i + 1] == 'j') // "major"
                        {
                            // After "maj" the cursor sits on the number. With no number and the
                            // MINOR flag already set, the chord ends.
                            i += 2;
                            if (i < srcLen)
                            {
                                if (chord[i] == '7')
                                {
                                    flags |= MAJOR_SEVENTH;
                                    i++;
                                }
                                else if (chord[i] == '9')
                                {
                                    flags |= MAJOR_NINTH;
                                    i++;
                                }
                                else if (chord[i] == '1' && i + 1 < srcLen && chord[i + 1] == '1')
                                {
                                    flags |= MAJOR_ELEVENTH;
                                    i += 2;
                                }
                                else if (chord[i] == '1' && i + 1 < srcLen && chord[i + 1] == '3')
                                {
                                    flags |= MAJOR_THIRTEENTH;
                                    i += 2;
                                }
                            }
                            else if ((flags & MINOR) == MINOR) // Minor chord without a number
                            {
                                // For "Cmmaj", i is 5 after "maj" is read, so the chord text is
                                // "Cm" and "maj", from index 2, is extra.
                                return new Chord(chordNote, flags, chord.Substring(0, i - 3), chord.Substring(i - 3), baseOnly, srcLoc, dspLoc);
                            }
                        }
                        else
                        {
                            flags |= MINOR;
                        }
                    }
                    else if (c == 'M' && i >= srcLen)
                    {
                        // A trailing M adds nothing
                    }
                    else if (c == '0') // Diminished
                    {
                        // A '0' marks diminished, as 'o' and '°' do below.
                        flags |= DIMINISHED;
                    }
                    else if (c == '5') // Power chord
                    {
                        // Nothing may follow the 5 of a power chord. For "G5add9" the chord is
                        // "G5" and "add9" is extra, or the parse fails.
                        flags |= POWER_CHORD;
                        if (i < srcLen)
                        {
                            if (allowExtraText)
                            {
                                return new Chord(chordNote, flags, chord.Substring(0, i), chord.Substring(i), baseOnly, srcLoc, dspLoc);
                            }
                            else
                            {
                                return null;
                            }
                        }
                    }
                    else if (c == '2' || c == '3' || c == '4' || c == '6')
                    {
                        // 2, 3, 4 and 6 only mark the chord as carrying a number; which number it
                        // is is not kept in the flags.
                        flags |= NUMBER_CHORD;
                    }
                    else if (c == '7')
                    {
                        flags |= DOMINANT_SEVENTH;
                    }
                    else if (c == '9')
                    {
                        flags |= DOMINANT_NINTH;
                    }
                    else if (c == '1' && i < srcLen && chord[i] == '1')
                    {
                        // "11" and "13" take two characters, so i moves one more, past the second
                        // digit. A '1' followed by anything else falls to the last branch.
                        flags |= DOMINANT_ELEVENTH;
                        i++;
                    }
                    else if (c == '1' && i < srcLen && chord[i] == '3')
                    {
                        flags |= DOMINANT_THIRTEENTH;
                        i++;
                    }
                    else if (c == 'b' && i < srcLen)
                    {
                        // A 'b' must be followed by 5, 9, 2, 3, 4 or 6. Otherwise the 'b' stays in
                        // the chord text and the rest is extra, so "C7bx" gives "C7b" and "x". A
                        // 'b' that ends the string is handled by the last branch instead.
                        if (chord[i] == '5') // Flat fifth
                        {
                            flags |= FLAT_FIFTH;
                            i++;
                        }
                        else if (chord[i] == '9') // Flat ninth
                        {
                            flags |= FLAT_NINTH;
                            i++;
                        }
                        else if (chord[i] == '2' || chord[i] == '3' || chord[i] == '4' || chord[i] == '6')
                        {
                            flags |= NUMBER_CHORD;
                            i++;
                        }
                        else
                        {
                            if (allowExtraText)
                            {
                                return new Chord(chordNote, flags, chord.Substring(0, i), chord.Substring(i), baseOnly, srcLoc, dspLoc);
                            }
                            else
                            {
                                return null;
                            }
                        }
                    }
                    else if (c == '#' && i < srcLen)
                    {
                        // The same rules hold for '#', which also accepts "#11".
                        if (chord[i] == '5') // Sharp fifth
                        {
                            flags |= SHARP_FIFTH;
                            i++;
                        }
                        else if (chord[i] == '9') // Sharp ninth
                        {
                            flags |= SHARP_NINTH;
                            i++;
                        }
                        else if (chord[i] == '2' || chord[i] == '3' || chord[i] == '4' || chord[i] == '6')
                        {
                            flags |= NUMBER_CHORD;
                            i++;
                        }
                        else if (i + 1 < srcLen && chord[i] == '1' && chord[i + 1] == '1') // Augmented eleventh
                        {
                            flags |= SHARP_ELEVENTH;
                            i += 2;
                        }
                        else
                        {
                            if (allowExtraText)
                            {
                                return new Chord(chordNote, flags, chord.Substring(0, i), chord.Substring(i), baseOnly, srcLoc, dspLoc);
                            }
                            else
                            {
                                return null;
                            }
                        }
                    }
                    else if (c == 's' && i + 1 < srcLen)
                    {
                        // "sus" alone means sus4, while "sus2" and "sus4" set their own flag.
                        // "sus" followed by anything else is split off whole, since i - 3 is the
                        // index of the 's'. An 's' that does not start "sus" splits at the 's'.
                        if (chord[i] == 'u' && chord[i + 1] == 's') // "sus"
                        {
                            i += 2;
                            if (i < srcLen)
                            {
                                if (chord[i] == '2')
                                {
                                    flags |= SUSPENDED_SECOND;
                                    i++;
                                }
                                else if (chord[i] == '4')
                                {
                                    flags |= SUSPENDED_FOURTH;
                                    i++;
                                }
                                else
                                {
                                    if (allowExtraText)
                                    {
                                        return new Chord(chordNote, flags, chord.Substring(0, i - 3), chord.Substring(i - 3), baseOnly, srcLoc, dspLoc);
                                    }
                                    else
                                    {
                                        return null;
                                    }
                                }
                            }
                            else
                            {
                                flags |= SUSPENDED_FOURTH;
                            }
                        }
                        else
                        {
                            if (allowExtraText)
                            {
                                return new Chord(chordNote, flags, chord.Substring(0, i - 1), chord.Substring(i - 1), baseOnly, srcLoc, dspLoc);
                            }
                            else
                            {
                                return null;
                            }
                        }
                    }
                    else if (c == '+')
                    {
                        // '+' marks a raised fifth, as "#5" and "aug" do.
                        flags |= SHARP_FIFTH;
                    }
                    else if (c == 'a')
                    {
                        // "aug" and "add9" need two characters after the 'a'. An "add" without 9
                        // splits at the 'a' (i - 3), and an 'a' with fewer than two characters
                        // after it splits at the 'a' (i - 1).
                        if (i + 1 < srcLen)
                        {
                            if (chord[i] == 'u' && chord[i + 1] == 'g') // Augmented
                            {
                                flags |= SHARP_FIFTH;
                                i += 2;
                            }
                            else if (chord[i] == 'd' && chord[i + 1] == 'd') // "add"
                            {
                                i += 2;
                                if (i < srcLen && chord[i] == '9')
                                {
                                    flags |= ADD_NINTH;
                                    i++;
                                }
                                else
                                {
                                    if (allowExtraText)
                                    {
                                        return new Chord(chordNote, flags, chord.Substring(0, i - 3), chord.Substring(i - 3), baseOnly, srcLoc, dspLoc);
                                    }
                                    else
                                    {
                                        return null;
                                    }
                                }
                            }
                        }
                        else
                        {
                            if (allowExtraText)
                            {
                                return new Chord(chordNote, flags, chord.Substring(0, i - 1), chord.Substring(i - 1), baseOnly, srcLoc, dspLoc);
                            }
                            else
                            {
                                return null;
                            }
                        }
                    }
                    else if (c == 'd' && i + 1 < srcLen)
                    {
                        // "dim7" sets DIMINISHED_SEVENTH, and a plain "dim" sets DIMINISHED.
                        if (chord[i] == 'i' && chord[i + 1] == 'm') // Diminished
                        {
                            i += 2;
                            if (i < srcLen && chord[i] == '7')
                            {
                                i++;
                                flags |= DIMINISHED_SEVENTH;
                            }
                            else
                            {
                                flags |= DIMINISHED;
                            }
                        }
                        else
                        {
                            if (allowExtraText)
                            {
                                return new Chord(chordNote, flags, chord.Substring(0, i - 1), chord.Substring(i - 1), baseOnly, srcLoc, dspLoc);
                            }
                            else
                            {
                                return null;
                            }
                        }
                    }
                    else if (c == 'o' || c == '°') // Diminished
                    {
                        flags |= DIMINISHED;
                    }
                    else if (c == '/')
                    {
                        // A trailing slash keeps the whole text, slash included, as the chord.
                        if (i >= srcLen)
                        {
                            if (allowExtraText)
                            {
                                return new Chord(chordNote, flags, chord, null, baseOnly, srcLoc, dspLoc);
                            }
                            else
                            {
                                return null;
                            }
                        }
                        // The rest after the slash is parsed as a chord of its own, e.g. "G" in
                        // "C/G"; a leading slash on that rest would make it base-only.
                        Chord split = ParseChord(chord.Substring(i), allowExtraText, srcLoc, dspLoc);
                        if (split == null)
                        {
                            if (allowExtraText)
                            {
                                return new Chord(chordNote, flags, chord, chord.Substring(i - 1), baseOnly, srcLoc, dspLoc);
                            }
                            else
                            {
                                return null;
                            }
                        }
                        else
                        {
                            // The chord before the slash takes "/" as extra text, giving "C/", and
                            // the bass text appended next makes "C/G". Transform rebuilds the text
                            // the same way from _extra and the bass chord.
                            Chord fromBeginning = new Chord(chordNote, flags, chord.Substring(0, i - 1), "/", baseOnly, srcLoc, dspLoc)
                            {
                                _splitChord = split
                            };
                            fromBeginning._fullText += split._fullText;
                            return fromBeginning;
                        }
                    }
                    else if (i < srcLen && c == '-' && chord[i] == '5')
                    {
                        // "-5" is read as a flat fifth.
                        i++;
                        flags |= FLAT_FIFTH;
                    }
                    else if (c == '(' || c == ')' || c == ',')
                    {
                        // Brackets and commas set no flag but stay in the chord text, since the
                        // final constructor call gets the whole string.
                        continue;
                    }
                    else
                    {
                        // Any other character ends parsing there: "Am7x" gives chord text "Am7"
                        // and extra "x".
                        if (allowExtraText)
                        {
                            return new Chord(chordNote, flags, chord.Substring(0, i - 1), chord.Substring(i - 1), baseOnly, srcLoc, dspLoc);
                        }
                        else
                        {
                            return null;
                        }
                    }
                }
                catch (Exception) // The statements above may throw due to off-by-one exceptions. We can ignore.
                {
                    try
                    {
                        // When an index check throws, the chord is split before the character
                        // being read; if even that split throws, the result is null.
                        if (allowExtraText)
                        {
                            return new Chord(chordNote, flags, chord.Substring(0, i - 1), chord.Substring(i - 1), baseOnly, srcLoc, dspLoc);
                        }
                        else
                        {
                            return null;
                        }
                    }
                    catch (Exception)
                    {
                        return null;
                    }
                }
            }
            // Reaching this point means the loop used up the text. A step of several characters
            // can leave i past srcLen, and that too counts as no extra text.
            return new Chord(chordNote, flags, chord, i >= srcLen ? null : chord.Substring(i), baseOnly, srcLoc, dspLoc);
        }
        
        /* Transforms the chord according to the transposition offset and transposition, requires an argument for transposition
         * due to the fact that even absolute chords need to transpose when the transposition changes */
        public void Transform(int transposeOffset, int transpose, int capo, int transposeKey, bool isMinor, int useSharp)
        {
            // Nothing happens for a rootless chord, when there is no offset and no key (-1), or
            // when every shift, the spelling choice and the stored state are all zero.
            if ((_rootNote == -1) || ((transposeOffset == 0) && (transposeKey == -1)) || (transposeOffset == 0 && transpose == 0 && capo == 0 && useSharp == 0 && _transpose == 0 && _capo == 0))
            {
                return;
            }

            // Reduce chord index to the first 17 items
            while (_rootNote > B)
            {
                // For example, a code of 17 becomes C (0).
                _rootNote -= (sbyte)17;
            }

            if (_originalRoot == INVALID)
            {
                _originalRoot = _rootNote;
            }

            // Example: a chord on A (13, semitone 9) with transpose 3 and nothing applied before
            // reaches 12, which the wrap below turns into 0, which is C.
            int t = transpose + transposeOffset - _transpose;
            int index = INDEX_LOOKUP[_rootNote];
            index += t;
            // With ModulateCapoDown the root moves down by the capo increase, otherwise up:
            // raising the capo from 0 to 2 then adds 2 semitones.
            if (TextConfig.ModulateCapoDown)
            {
                t = _capo - capo;
            }
            else
            {
                t = capo - _capo;
            }
            index += t;
            // The wrap keeps the index within 0 to 11; an index of 0 goes to 12 and back to 0.
            while (index <= 0)
            {
                index += SHARP_LOOKUP.Length;
            }
            while (index >= SHARP_LOOKUP.Length)
            {
                index -= SHARP_LOOKUP.Length;
            }
            
            // A minor key reads the second half of the key table: entries 17 to 33 of USES_SHARPS.
            int key = transposeKey + (isMinor ? B + 1 : 0);
            // A positive offset spells with sharps and a negative one with flats. With no offset,
            // useSharp decides. A value of 0 follows the key's entry in USES_SHARPS, or flats when
            // no key is set or the index lies past the table; 1 forces sharps, and any other value
            // flats.
            bool useSharps = transposeOffset > 0;
            if (transposeOffset == 0)
            {
                if (useSharp == 0)
                {
                    useSharps = transposeKey >= 0 && key < USES_SHARPS.Length && USES_SHARPS[key];
                }
                else
                {
                    useSharps = (useSharp == 1 ? true : false);
                }
            }
            
            if (useSharps)
            {
                _rootNote = SHARP_LOOKUP[index];
            }
            else
            {
                _rootNote = FLAT_LOOKUP[index];
            }

            // The bass chord is moved first so that its rebuilt text is the one appended below.
            if (_splitChord != null)
            {
                _splitChord.Transform(transposeOffset, transpose, capo, transposeKey, isMinor, useSharp);
            }

            _rootStr = GetRootNoteStr(_rootNote, false, _displayLocale);
            
            // The root is spelled for the display locale, while the modifier text is the one cut
            // from the source text in the constructor.
            _chordStr = _rootStr + _modStr;

            _fullText = BaseChordOnly ? "/" + _chordStr : _chordStr;
            if (_extra != null)
            {
                _fullText += _extra;
            }
            if (_splitChord != null)
            {
                _fullText += _splitChord._fullText;
            }

            // Records what is now applied, for the next call's difference.
            _transpose = transposeOffset + transpose;
            _capo = capo;
        }

        public override string ToString()
        {
            return _fullText;
        }

        public bool IsMinor
        {
            get
            {
                return (_modifiers & MINOR) == MINOR;
            }
        }

        public bool IsDiminished()
        {
            return (_modifiers & DIMINISHED) == DIMINISHED;
        }

        /// <summary>
        /// True only for the five sharp spellings; naturals and flats give false.
        /// </summary>
        public static bool IsSharp(int key)
        {
            switch (key)
            {
                case C_SHARP:
                case D_SHARP:
                case F_SHARP:
                case G_SHARP:
                case A_SHARP:
                    return true;
            }
            return false;
        }

        /// <summary>
        /// True only for the five flat spellings.
        /// </summary>
        public static bool IsFlat(int key)
        {
            switch (key)
            {
                case D_FLAT:
                case E_FLAT:
                case G_FLAT:
                case A_FLAT:
                case B_FLAT:
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Returns the relative minor of a major key, three semitones below: C gives A minor, and E
        /// flat gives C minor. The text uses "mi" in display locale 1 and "m" elsewhere. D_SHARP,
        /// G_SHARP, A_SHARP and any other code give null. The flags include MINOR, so IsMinor is
        /// true for the result.
        /// </summary>
        public static Chord GetMinorEquivalent(int key, int srcLoc, int dspLoc)
        {
            bool isCommon = dspLoc == 1;
            switch (key)
            {
                case A_FLAT:
                    return new Chord(F, MAJOR | MINOR, isCommon ? "Fmi" : "Fm", "", false, srcLoc, dspLoc);
                case A:
                    return new Chord(F_SHARP, MAJOR | MINOR, isCommon ? "F#mi" : "F#m", "", false, srcLoc, dspLoc);
                case B_FLAT:
                    return new Chord(G, MAJOR | MINOR, isCommon ? "Gmi" : "Gm", "", false, srcLoc, dspLoc);
                case B:
                    return new Chord(G_SHARP, MAJOR | MINOR, isCommon ? "G#mi" : "G#m", "", false, srcLoc, dspLoc);
                case C:
                    return new Chord(A, MAJOR | MINOR, isCommon ? "Ami" : "Am", "", false, srcLoc, dspLoc);
                case C_SHARP:
                    return new Chord(A_SHARP, MAJOR | MINOR, isCommon ? "A#mi" : "A#m", "", false, srcLoc, dspLoc);
                case D_FLAT:
                    return new Chord(B_FLAT, MAJOR | MINOR, isCommon ? "Bbmi" : "Bbm", "", false, srcLoc, dspLoc);
                case D:
                    return new Chord(B, MAJOR | MINOR, isCommon ? "Bmi" : "Bm", "", false, srcLoc, dspLoc);
                case E_FLAT:
                    return new Chord(C, MAJOR | MINOR, isCommon ? "Cmi" : "Cm", "", false, srcLoc, dspLoc);
                case E:
                    return new Chord(C_SHARP, MAJOR | MINOR, isCommon ? "C#mi" : "C#m", "", false, srcLoc, dspLoc);
                case F:
                    return new Chord(D, MAJOR | MINOR, isCommon ? "Dmi" : "Dm", "", false, srcLoc, dspLoc);
                case F_SHARP:
                    return new Chord(D_SHARP, MAJOR | MINOR, isCommon ? "D#mi" : "D#m", "", false, srcLoc, dspLoc);
                case G_FLAT:
                    return new Chord(E_FLAT, MAJOR | MINOR, isCommon ? "Ebmi" : "Ebm", "", false, srcLoc, dspLoc);
                case G:
                    return new Chord(E, MAJOR | MINOR, isCommon ? "Emi" : "Em", "", false, srcLoc, dspLoc);
            }
            return null;
        }

        /// <summary>
        /// Returns the relative major of a minor chord, three semitones above, e.g. A minor gives
        /// C. Non-minor chords, and minor chords on D_FLAT, G_FLAT, A_FLAT or codes outside 0 to
        /// 16, return this same object. Only the root is carried over; modifiers, extra text and
        /// the bass chord are not.
        /// </summary>
        public Chord GetMajorEquivalent()
        {
            if (!IsMinor)
            {
                return this;
            }
            bool isB = _displayLocale != 0;
            bool isBb = _displayLocale == 1 || _displayLocale == 2;
            switch (_rootNote)
            {
                case A:
                    return new Chord(C, MAJOR, "C", "", false, _sourceLocale, _displayLocale);
                case A_SHARP:
                    return new Chord(C_SHARP, MAJOR, "C#", "", false, _sourceLocale, _displayLocale);
                case B_FLAT:
                    return new Chord(D_FLAT, MAJOR, "Db", "", false, _sourceLocale, _displayLocale);
                case B:
                    return new Chord(D, MAJOR, "D", "", false, _sourceLocale, _displayLocale);
                case C:
                    return new Chord(E_FLAT, MAJOR, "Eb", "", false, _sourceLocale, _displayLocale);
                case C_SHARP:
                    return new Chord(E, MAJOR, "E", "", false, _sourceLocale, _displayLocale);
                case D:
                    return new Chord(F, MAJOR, "F", "", false, _sourceLocale, _displayLocale);
                case D_SHARP:
                    return new Chord(F_SHARP, MAJOR, "F#", "", false, _sourceLocale, _displayLocale);
                case E_FLAT:
                    return new Chord(G_FLAT, MAJOR, "Gb", "", false, _sourceLocale, _displayLocale);
                case E:
                    return new Chord(G, MAJOR, "G", "", false, _sourceLocale, _displayLocale);
                case F:
                    return new Chord(A_FLAT, MAJOR, "Ab", "", false, _sourceLocale, _displayLocale);
                case F_SHARP:
                    return new Chord(A, MAJOR, "A", "", false, _sourceLocale, _displayLocale);
                case G:
                    // B flat and B are written the way the display locale writes them, so the
                    // constructor's root cutting leaves empty modifier text.
                    return new Chord(B_FLAT, MAJOR, isBb ? "B" : "Bb", "", false, _sourceLocale, _displayLocale);
                case G_SHARP:
                    return new Chord(B, MAJOR, isB ? "H" : "B", "", false, _sourceLocale, _displayLocale);
            }
            return this;
        }

        /// <summary>
        /// Swaps a key between the sharp and flat spelling of the same pitch, e.g. C_SHARP and
        /// D_FLAT. Natural keys and other codes come back unchanged.
        /// </summary>
        public static int SwitchKeyAccidental(int key)
        {
            switch (key)
            {
                case C_SHARP:
                    key = D_FLAT;
                    break;
                case D_FLAT:
                    key = C_SHARP;
                    break;
                case D_SHARP:
                    key = E_FLAT;
                    break;
                case E_FLAT:
                    key = D_SHARP;
                    break;
                case F_SHARP:
                    key = G_FLAT;
                    break;
                case G_FLAT:
                    key = F_SHARP;
                    break;
                case G_SHARP:
                    key = A_FLAT;
                    break;
                case A_FLAT:
                    key = G_SHARP;
                    break;
                case A_SHARP:
                    key = B_FLAT;
                    break;
                case B_FLAT:
                    key = A_SHARP;
                    break;
            }
            return key;
        }

        /// <summary>
        /// Steps a key down one semitone, spelled as useSharps says. C wraps to B, and -1 (no key)
        /// passes through; D_FLAT (semitone 1) gives C.
        /// </summary>
        public static int GetPreviousKey(int key, bool useSharps)
        {
            if (key == -1)
            {
                return key;
            }
            int index = INDEX_LOOKUP[key];
            index--;
            if (index < 0)
            {
                key = B;
            }
            else if (useSharps)
            {
                key = SHARP_LOOKUP[index];
            }
            else
            {
                key = FLAT_LOOKUP[index];
            }
            return key;
        }

        /// <summary>
        /// Steps a key up one semitone, with B (semitone 11) wrapping to C. C gives C_SHARP with
        /// useSharps and D_FLAT without.
        /// </summary>
        public static int GetNextKey(int key, bool useSharps)
        {
            if (key == -1)
            {
                return key;
            }
            int index = INDEX_LOOKUP[key];
            index++;
            if (index >= SHARP_LOOKUP.Length)
            {
                key = C;
            }
            else if (useSharps)
            {
                key = SHARP_LOOKUP[index];
            }
            else
            {
                key = FLAT_LOOKUP[index];
            }
            return key;
        }

        /// <summary>
        /// Read cursor over the chord text, which GetChordNote moves on and ParseChord then
        /// continues from.
        /// </summary>
        public class ParseInfo
        {
            public int _pos;
            public string _chars;

            public ParseInfo(string chars, int pos)
            {
                _chars = chars;
                _pos = pos;
            }
        }
    }
}
