using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace OpenSong_Converter
{
    /// <summary>
    /// Converts an OpenSong song file to ChordPro text (FileUtils.ConvertOpenSong writes the result
    /// next to the library and imports that).
    ///
    /// An OpenSong song is XML: &lt;song&gt; with &lt;title&gt;, &lt;author&gt;, &lt;key&gt;,
    /// &lt;tempo&gt;, &lt;time_sig&gt;, &lt;capo&gt;, &lt;copyright&gt; and &lt;lyrics&gt;. The lyrics
    /// use one leading character per line: '.' a chord line (its chords stand over the next lyric
    /// line, column for column), ' ' a lyric line, a digit a lyric line of that verse of a
    /// numbered section, ';' a comment, and "[V1]"-style lines start a section (V verse, C chorus,
    /// B bridge, P pre-chorus, T tag, I intro, O outro, E ending; anything else is its own name).
    /// In lyrics '|' and '||' mark presentation breaks and '_' stretches a word under a chord; both
    /// are dropped.
    ///
    /// The ChordPro text has the metadata as directives ({title}, {artist}, {key}, {tempo},
    /// {time}, {capo}, {copyright}), then the sections: a chorus between {start_of_chorus} and
    /// {end_of_chorus}, every other section under {comment: name}, with the chords put inline as
    /// [chords] at their columns. A numbered section ("1..." and "2..." lines under one chord
    /// line) becomes one section per verse number, each with the chords of its lines.
    /// </summary>
    public static class OpenSong_to_ChordPro
    {
        private static readonly Regex _chordToken = new Regex(@"\S+");
        private static readonly Regex _header = new Regex(@"^\[\s*([A-Za-z])\s*(\d*)\s*\]$");
        private static readonly Regex _number = new Regex(@"\d+");

        private class Section
        {
            public string Name;
            public bool IsChorus;
            public List<string> Lines = new List<string>();
        }

        /// <summary>
        /// The ChordPro text for an OpenSong file's XML. Throws (XmlException, FormatException) when
        /// the text is not an OpenSong song.
        /// </summary>
        public static string ConvertSong(string openSongXml)
        {
            if (openSongXml == null)
            {
                throw new ArgumentNullException(nameof(openSongXml));
            }
            XDocument document = XDocument.Parse(openSongXml.TrimStart('\uFEFF', ' ', '\t', '\r', '\n'));
            XElement song = document.Root;
            if (song == null || !string.Equals(song.Name.LocalName, "song", StringComparison.OrdinalIgnoreCase))
            {
                throw new FormatException("Not an OpenSong song: the root element is not <song>.");
            }

            StringBuilder output = new StringBuilder();
            AddDirective(output, "title", Value(song, "title"));
            AddDirective(output, "artist", Value(song, "author"));
            AddDirective(output, "key", Value(song, "key"));
            Match tempo = _number.Match(Value(song, "tempo"));
            if (tempo.Success)
            {
                AddDirective(output, "tempo", tempo.Value);
            }
            AddDirective(output, "time", Value(song, "time_sig"));
            Match capo = _number.Match(Value(song, "capo"));
            if (capo.Success && capo.Value != "0")
            {
                AddDirective(output, "capo", capo.Value);
            }
            AddDirective(output, "copyright", Value(song, "copyright"));

            List<Section> sections = ReadSections(Value(song, "lyrics", false));
            foreach (Section section in sections)
            {
                if (output.Length > 0)
                {
                    output.Append('\n');
                }
                if (section.IsChorus)
                {
                    output.Append("{start_of_chorus}\n");
                }
                else if (!string.IsNullOrEmpty(section.Name))
                {
                    output.Append("{comment: ").Append(section.Name).Append("}\n");
                }
                foreach (string line in section.Lines)
                {
                    output.Append(line).Append('\n');
                }
                if (section.IsChorus)
                {
                    output.Append("{end_of_chorus}\n");
                }
            }
            return output.ToString();
        }

        private static string Value(XElement song, string name, bool trim = true)
        {
            foreach (XElement element in song.Elements())
            {
                if (string.Equals(element.Name.LocalName, name, StringComparison.OrdinalIgnoreCase))
                {
                    return trim ? element.Value.Trim() : element.Value;
                }
            }
            return "";
        }

        private static void AddDirective(StringBuilder output, string name, string value)
        {
            if (!string.IsNullOrEmpty(value))
            {
                // A line break inside a value would end the directive early.
                output.Append('{').Append(name).Append(": ").Append(value.Replace('\r', ' ').Replace('\n', ' ')).Append("}\n");
            }
        }

        /// <summary>
        /// The display name of a section header such as "[V1]" or "[Bridge]", and whether it is a
        /// chorus.
        /// </summary>
        private static string SectionName(string header, out bool isChorus)
        {
            string inner = header.Substring(1, header.Length - 2).Trim();
            Match match = _header.Match(header.Trim());
            isChorus = false;
            if (!match.Success)
            {
                isChorus = inner.StartsWith("chorus", StringComparison.OrdinalIgnoreCase);
                return inner;
            }
            string number = match.Groups[2].Value;
            string name;
            switch (char.ToUpperInvariant(match.Groups[1].Value[0]))
            {
                case 'V': name = "Verse"; break;
                case 'C': name = "Chorus"; isChorus = true; break;
                case 'B': name = "Bridge"; break;
                case 'P': name = "Pre-Chorus"; break;
                case 'T': name = "Tag"; break;
                case 'I': name = "Intro"; break;
                case 'O': name = "Outro"; break;
                case 'E': name = "Ending"; break;
                default: return inner;
            }
            return number.Length > 0 ? name + " " + number : name;
        }

        private static List<Section> ReadSections(string lyrics)
        {
            List<Section> sections = new List<Section>();
            string[] lines = lyrics.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');

            // Lines of the section being read: (chord line or null, lyric prefix, lyric text).
            string header = null;
            List<string[]> body = new List<string[]>();
            foreach (string raw in lines)
            {
                string line = raw.TrimEnd();
                string trimmed = line.TrimStart();
                if (trimmed.StartsWith("[") && trimmed.EndsWith("]") && trimmed.Length > 2 && line.Length > 0 && line[0] == '[')
                {
                    FlushSection(sections, header, body);
                    header = trimmed;
                    body = new List<string[]>();
                    continue;
                }
                if (line.Length == 0)
                {
                    body.Add(new[] { "blank", "", "" });
                    continue;
                }
                char kind = line[0];
                if (kind == ';')
                {
                    continue;
                }
                if (kind == '.')
                {
                    body.Add(new[] { "chords", "", line.Substring(1) });
                    continue;
                }
                if (char.IsDigit(kind))
                {
                    body.Add(new[] { "lyrics", kind.ToString(), line.Substring(1) });
                    continue;
                }
                // ' ' and any other first character: a lyric line. Only the space is a prefix.
                body.Add(new[] { "lyrics", "", kind == ' ' ? line.Substring(1) : line });
            }
            FlushSection(sections, header, body);
            return sections;
        }

        private static void FlushSection(List<Section> sections, string header, List<string[]> body)
        {
            // Blank lines at the ends of a section are left out.
            while (body.Count > 0 && body[body.Count - 1][0] == "blank")
            {
                body.RemoveAt(body.Count - 1);
            }
            while (body.Count > 0 && body[0][0] == "blank")
            {
                body.RemoveAt(0);
            }
            if (header == null && body.Count == 0)
            {
                return;
            }

            bool isChorus = false;
            string name = header != null ? SectionName(header, out isChorus) : null;

            // Verse numbers used in the section, in order of first use.
            List<string> numbers = new List<string>();
            foreach (string[] entry in body)
            {
                if (entry[0] == "lyrics" && entry[1].Length > 0 && !numbers.Contains(entry[1]))
                {
                    numbers.Add(entry[1]);
                }
            }

            if (numbers.Count == 0)
            {
                Section section = new Section { Name = name, IsChorus = isChorus };
                section.Lines.AddRange(MergeLines(body, null));
                sections.Add(section);
                return;
            }

            foreach (string number in numbers)
            {
                string verseName = name == null ? number : (char.IsDigit(name[name.Length - 1]) ? name + "." + number : name + " " + number);
                Section section = new Section { Name = verseName, IsChorus = isChorus };
                section.Lines.AddRange(MergeLines(body, number));
                sections.Add(section);
            }
        }

        /// <summary>
        /// The section's ChordPro lines: each chord line merged into the lyric line under it
        /// (for a numbered section, into each lyric line of that verse, and unnumbered lyric lines
        /// go into every verse); a chord line with no lyrics under it stays a line of chords.
        /// </summary>
        private static List<string> MergeLines(List<string[]> body, string verse)
        {
            List<string> result = new List<string>();
            string chords = null;
            bool chordsUsed = false;
            foreach (string[] entry in body)
            {
                switch (entry[0])
                {
                    case "chords":
                        if (chords != null && !chordsUsed)
                        {
                            result.Add(Merge(chords, ""));
                        }
                        chords = entry[2];
                        chordsUsed = false;
                        break;

                    case "lyrics":
                        if (verse != null && entry[1].Length > 0 && entry[1] != verse)
                        {
                            // Another verse's line: it still takes the chord line above it.
                            if (chords != null)
                            {
                                chordsUsed = true;
                            }
                            break;
                        }
                        result.Add(Clean(Merge(chords, entry[2])));
                        if (chords != null)
                        {
                            chordsUsed = true;
                        }
                        break;

                    default:
                        if (chords != null && !chordsUsed)
                        {
                            result.Add(Merge(chords, ""));
                        }
                        chords = null;
                        result.Add("");
                        break;
                }
            }
            if (chords != null && !chordsUsed)
            {
                result.Add(Merge(chords, ""));
            }
            // Numbered verses leave runs of blank lines where other verses' lines were.
            List<string> compact = new List<string>();
            foreach (string line in result)
            {
                if (line.Length == 0 && (compact.Count == 0 || compact[compact.Count - 1].Length == 0))
                {
                    continue;
                }
                compact.Add(line);
            }
            while (compact.Count > 0 && compact[compact.Count - 1].Length == 0)
            {
                compact.RemoveAt(compact.Count - 1);
            }
            return compact;
        }

        /// <summary>
        /// Puts each chord of chordLine into lyrics as "[chord]" at the chord's column (lyrics are
        /// padded with spaces where the chords run further).
        /// </summary>
        private static string Merge(string chordLine, string lyrics)
        {
            if (string.IsNullOrEmpty(chordLine) || chordLine.Trim().Length == 0)
            {
                return lyrics;
            }
            StringBuilder sb = new StringBuilder(lyrics);
            MatchCollection tokens = _chordToken.Matches(chordLine);
            bool noLyrics = lyrics.Trim().Length == 0;
            for (int i = tokens.Count - 1; i >= 0; i--)
            {
                Match token = tokens[i];
                int column = token.Index;
                while (sb.Length < column)
                {
                    sb.Append(' ');
                }
                sb.Insert(column, "[" + token.Value + "]");
            }
            string merged = sb.ToString();
            return noLyrics ? merged.TrimEnd() : merged;
        }

        /// <summary>
        /// Drops OpenSong's presentation marks from a lyric line ('|', "||", '_') and the trailing
        /// spaces.
        /// </summary>
        private static string Clean(string line)
        {
            StringBuilder sb = new StringBuilder(line.Length);
            bool inChord = false;
            foreach (char c in line)
            {
                if (c == '[')
                {
                    inChord = true;
                }
                else if (c == ']')
                {
                    inChord = false;
                }
                if (!inChord && (c == '|' || c == '_'))
                {
                    continue;
                }
                sb.Append(c);
            }
            return sb.ToString().TrimEnd();
        }
    }
}
