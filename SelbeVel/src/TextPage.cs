using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Controls;

namespace SelbeVel
{
    /// <summary>
    /// One laid-out page of a text document, and the layout itself.
    ///
    /// Build reads lines from the document (GetNextLine) and turns each into rows: a chord line
    /// over its lyric line, a lyric line alone, a chord line alone, a blank line. Chords come from
    /// a line of chords standing over a lyric line (plain text files, by character column) or from
    /// [chord] brackets inside a line. Chords are transposed as they are read (Chord.Transform with
    /// the song's transpose, capo and key), unless the document says the line was already done.
    /// A chord that would overlap the previous one pushes the lyrics apart (OffsetLyrics). Lines
    /// wider than the page are wrapped at word starts when TextConfig.WrapText is on.
    ///
    /// Rows fill a column from the top (below the title and artist on the first page) down to the
    /// bottom margin. With TextConfig.UseMultipleColumns (and left-to-right text) every column is
    /// built first and then put on the page beside the previous one when it fits; a column that
    /// does not fit ends the page and NeedsPageBreak() asks for BreakPage, which hands it to the
    /// document as the first column of the next page (TextDocument.BreakPage). Without columns the
    /// page simply ends when it is full.
    ///
    /// Whatever did not fit (a line, or the rest of a wrapped line) is kept, already parsed, for
    /// the next page; Build then returns a marker string as the document's leftover so that the
    /// document keeps asking for pages, and the next page skips the marker when it reads it.
    /// </summary>
    public class TextPage
    {
        #region Nested types

        /// <summary>
        /// A piece of a line that is, or is not, marked as highlighted. Highlighted text stands
        /// between two HIGHLIGHT_MARKER ("==") marks.
        /// </summary>
        public class HighlightPart
        {
            public HighlightPart(string text, bool isHighlight, int start)
            {
                Text = text;
                IsHighlight = isHighlight;
                Start = start;
            }

            public string Text { get; }

            public bool IsHighlight { get; }

            /// <summary>
            /// Index of the part's first character in the line it was cut from.
            /// </summary>
            public int Start { get; }

            public override string ToString()
            {
                return IsHighlight ? HIGHLIGHT_MARKER + Text + HIGHLIGHT_MARKER : Text;
            }
        }

        /// <summary>
        /// A chord and the index of the lyric character it stands over.
        /// </summary>
        protected class ChordPos
        {
            public ChordPos(int index, Chord chord)
            {
                Index = index;
                Chord = chord;
            }

            public int Index;
            public Chord Chord;
        }

        /// <summary>
        /// A line as lyrics plus the chords above them and the highlighted ranges of the lyrics.
        /// </summary>
        protected class LinkedLine
        {
            public string Lyrics = "";
            public List<ChordPos> Chords = new List<ChordPos>();
            public List<int[]> Highlights = new List<int[]>();
        }

        /// <summary>
        /// One or two lines (chords over lyrics) that stay together, laid out from (0, 0); Place
        /// moves them to their spot on the page.
        /// </summary>
        protected class Row
        {
            public List<MixedLine> Lines = new List<MixedLine>();
            public float Height;
            public float Width;
            public float Indent;
        }

        /// <summary>
        /// Something still to be laid out: a line read from the document (with its transpose
        /// flag), or rows that did not fit on the previous page or column.
        /// </summary>
        protected class PendingItem
        {
            public string Line;
            public bool Transpose;
            public bool ChorusReplay;
            public List<Row> Rows;
        }

        /// <summary>
        /// Layout state that runs from page to page of one document.
        /// </summary>
        protected class LayoutState
        {
            public List<PendingItem> Carry = new List<PendingItem>();
            public bool Italic;
            public int? LyricsColor;
            public int? ChordColor;
            public Dictionary<string, Paint> ColoredPaints = new Dictionary<string, Paint>();

            public void Reset()
            {
                Carry.Clear();
                Italic = false;
                LyricsColor = null;
                ChordColor = null;
                ColoredPaints.Clear();
            }
        }

        #endregion

        #region Constants and static data

        /// <summary>
        /// Splits a line into words at white space.
        /// </summary>
        public static readonly Regex _wordRegex = new Regex(@"\s+");

        /// <summary>
        /// Text between two of these is drawn highlighted.
        /// </summary>
        public const string HIGHLIGHT_MARKER = "==";

        /// <summary>
        /// The smallest gap between two chords on a line.
        /// </summary>
        protected const float CHORD_SPACING = 9.0f;
        protected const float HIGHLIGHT_MARGIN = 3.0f;
        protected const float CHORD_HIGHLIGHT_MARGIN = 2.0f;
        protected const float COMMENT_BOX_MARGIN = 5.0f;

        /// <summary>
        /// Returned by Build as the document's leftover while rows wait for the next page.
        /// </summary>
        protected const string CARRY_MARKER = "\u0000carried\u0000";

        private static readonly Regex _tokenRegex = new Regex(@"\S+");

        // Words a chord line may hold besides chords: bar lines, repeat marks, "N.C." and so on.
        private static readonly Regex _fillerRegex = new Regex(@"^(\|+:?|:?\|+|[-%/.*~]+|[xX]\d+|\d+[xX]|\(|\)|N\.?C\.?)$", RegexOptions.IgnoreCase);

        private static readonly ConditionalWeakTable<TextDocument, LayoutState> _states = new ConditionalWeakTable<TextDocument, LayoutState>();

        #endregion

        #region Fields

        protected TextDocument _doc;
        protected int _pageIndex;
        protected List<MixedLine> _lines = new List<MixedLine>();
        protected List<List<MixedLine>> _columns = new List<List<MixedLine>>();
        protected List<MixedLine> _columnLines = new List<MixedLine>();
        protected float _longestLineWidth;
        protected float _yOffset;
        protected bool _needsPageBreak;
        protected bool _forcedPageBreak;
        protected bool _lineBreakOccurred;

        // Layout state of the build in progress.
        protected bool _pageDone;
        protected bool _useColumns;
        protected float _y;
        protected float _columnTop;
        protected float _columnBottom;
        protected float _maxY;
        protected float _nextColumnX;
        protected float _columnWidth;
        protected float _usableWidth;
        protected bool _columnEmpty = true;
        protected List<MixedLine> _current;
        protected LayoutState _state;

        #endregion

        public TextPage(TextDocument doc, int pageIndex)
        {
            _doc = doc;
            _pageIndex = pageIndex;
        }

        #region Properties

        public DocumentSettings Settings { get; set; }

        /// <summary>
        /// Every line drawn on this page, with page coordinates.
        /// </summary>
        public List<MixedLine> Lines => _lines;

        /// <summary>
        /// The lines of the column that goes to the next page (after NeedsPageBreak), or that came
        /// from the previous page (after TextDocument.BreakPage).
        /// </summary>
        public List<MixedLine> ColumnLines
        {
            get { return _columnLines; }
            set { _columnLines = value ?? new List<MixedLine>(); }
        }

        public List<List<MixedLine>> Columns => _columns;

        /// <summary>
        /// The width of the widest line of ColumnLines.
        /// </summary>
        public float LongestLineWidth
        {
            get { return _longestLineWidth; }
            set { _longestLineWidth = value; }
        }

        /// <summary>
        /// The bottom of ColumnLines; without columns the next line goes below it.
        /// </summary>
        public float YOffset
        {
            get { return _yOffset; }
            set { _yOffset = value; }
        }

        /// <summary>
        /// True when the page was ended by a new-page directive.
        /// </summary>
        public bool IsForcedPageBreak => _forcedPageBreak;

        /// <summary>
        /// True when a line was wider than the page: it was wrapped, or it runs past the margin.
        /// </summary>
        public bool LineBreakOccurred => _lineBreakOccurred;

        protected bool ShowChords => Settings?.DisplaySettings == null || Settings.DisplaySettings.ShowChords;

        protected bool ShowLyrics => Settings?.DisplaySettings == null || Settings.DisplaySettings.ShowLyrics;

        protected bool ShowTitle => Settings?.DisplaySettings == null || Settings.DisplaySettings.ShowTitle;

        protected bool ShowMeta => Settings?.DisplaySettings == null || Settings.DisplaySettings.ShowMeta;

        protected bool IsRtl => Settings?.DisplaySettings != null && Settings.DisplaySettings.Rtl;

        protected int SourceLocale => Settings != null ? Settings.SourceLocale : TextConfig.SourceChordLocale;

        protected int DisplayLocale => Settings != null ? Settings.DisplayLocale : TextConfig.DisplayChordLocale;

        #endregion

        #region Building

        /// <summary>
        /// Lays out lines from doc until the page is full or the input ends. Returns a leftover
        /// marker while laid-out rows wait for the next page, else null.
        /// </summary>
        public string Build(TextDocument doc, DocumentSettings s)
        {
            _doc = doc;
            Settings = s;
            _state = GetState(doc);
            _pageDone = false;
            _needsPageBreak = false;
            _forcedPageBreak = false;

            bool firstPage = _pageIndex == 0 && _columnLines.Count == 0 && _lines.Count == 0;
            if (firstPage)
            {
                // A new pass over the document: nothing is carried over from an earlier build.
                _state.Reset();
                s.TotalNumberOfChords = 0;
                OnDocumentStart();
            }

            InitMetrics();
            if (firstPage)
            {
                AddHeader();
            }
            _columnTop = _y;
            PlaceCarriedColumn();
            StartColumn();

            while (!_pageDone)
            {
                PendingItem item = NextItem();
                if (item == null)
                {
                    EndColumn(true);
                    break;
                }
                if (item.Rows != null)
                {
                    PlaceRows(item.Rows);
                }
                else
                {
                    ProcessLine(item);
                }
            }

            return _state.Carry.Count > 0 ? CARRY_MARKER : null;
        }

        /// <summary>
        /// Rows left over are kept by the page layout itself (see Build), so there are never
        /// separate leftover lyrics.
        /// </summary>
        public virtual string GetLeftOverLyrics()
        {
            return null;
        }

        public bool NeedsPageBreak()
        {
            return _needsPageBreak;
        }

        /// <summary>
        /// Hands the column that did not fit to the document, which makes it the first column of
        /// a new page. The lines are moved up to the top margin; the document moves them right by
        /// the left margin.
        /// </summary>
        public void BreakPage(TextDocument doc)
        {
            List<MixedLine> lines = _columnLines;
            float dy = (Settings != null ? Settings.TopMargin : 0f) - _columnTop;
            foreach (MixedLine line in lines)
            {
                line.OffsetLine(0, dy);
            }
            _columnLines = new List<MixedLine>();
            _needsPageBreak = false;
            doc.BreakPage(lines, _longestLineWidth, _columnBottom + dy);
        }

        public void Render(Canvas canvas)
        {
            foreach (MixedLine line in _lines)
            {
                line.Render(canvas, Settings);
            }
        }

        protected static LayoutState GetState(TextDocument doc)
        {
            return _states.GetValue(doc, d => new LayoutState());
        }

        /// <summary>
        /// Called on the first page of each build of the document.
        /// </summary>
        protected virtual void OnDocumentStart()
        {
        }

        /// <summary>
        /// Height kept free above the bottom margin (ChordProPage puts its footer there).
        /// </summary>
        protected virtual float FooterHeight()
        {
            return 0f;
        }

        protected void InitMetrics()
        {
            DocumentSettings s = Settings;
            _useColumns = TextConfig.UseMultipleColumns && !IsRtl;
            _usableWidth = Math.Max(1f, s.PageWidth - s.LeftMargin - s.RightMargin);
            _maxY = s.PageHeight - s.BottomMargin - FooterHeight();
            _y = s.TopMargin;
            _columnTop = _y;
            _nextColumnX = s.LeftMargin;
            if (s.LyricsPaint != null && s.SpaceWidth < 0)
            {
                s.SpaceWidth = s.LyricsPaint.MeasureWidth(TextConstants.SPACE);
                s.ThinSpaceWidth = s.LyricsPaint.MeasureWidth(TextConstants.THIN_SPACE);
                s.DashWidth = s.LyricsPaint.MeasureWidth(TextConstants.DASH);
                s.BoxLineWidth = s.LyricsPaint.MeasureWidth(TextConstants.BOX_LINE);
            }
        }

        /// <summary>
        /// The title and the artists, centred, on the first page.
        /// </summary>
        protected virtual void AddHeader()
        {
            if (ShowTitle && Settings.Titles.Count > 0 && !string.IsNullOrEmpty(Settings.Titles[0]))
            {
                AddHeaderLine(Settings.Titles[0], Settings.TitlePaint, Settings.TitleLineHeight);
            }
            if (ShowMeta && Settings.Artists.Count > 0)
            {
                AddHeaderLine(string.Join(", ", Settings.Artists), Settings.MetaPaint, Settings.MetaLineHeight);
            }
            EndHeader();
        }

        protected void AddHeaderLine(string text, Paint paint, float height)
        {
            if (string.IsNullOrEmpty(text) || paint == null)
            {
                return;
            }
            float width = paint.MeasureWidth(text);
            float x = Math.Max(Settings.LeftMargin, (Settings.PageWidth - width) / 2f);
            if (width > _usableWidth)
            {
                _lineBreakOccurred = true;
            }
            _lines.Add(new MixedLine(text, x, _y + height, paint));
            _y += height;
        }

        /// <summary>
        /// Leaves half a lyric line between the header and the song, when there is a header.
        /// </summary>
        protected void EndHeader()
        {
            if (_y > Settings.TopMargin)
            {
                _y += Settings.LyricsLineHeight / 2f;
            }
        }

        /// <summary>
        /// A page made by TextDocument.BreakPage starts with the column it was given.
        /// </summary>
        protected void PlaceCarriedColumn()
        {
            if (_columnLines.Count == 0)
            {
                return;
            }
            if (!_lines.Contains(_columnLines[0]))
            {
                _lines.AddRange(_columnLines);
            }
            if (_columns.Count == 0)
            {
                _columns.Add(_columnLines);
            }
            if (_useColumns)
            {
                _nextColumnX = Settings.LeftMargin + _longestLineWidth + Settings.ColumnMargin;
            }
            else
            {
                _columnTop = Math.Max(_columnTop, _yOffset);
            }
            _columnLines = new List<MixedLine>();
        }

        protected void StartColumn()
        {
            _y = _columnTop;
            _columnBottom = _columnTop;
            _columnWidth = 0f;
            _columnEmpty = true;
            _current = _useColumns ? new List<MixedLine>() : _lines;
        }

        /// <summary>
        /// Ends the column being filled. With columns it goes beside the previous one when it fits
        /// (then a new column starts, unless final or the page has no room left), else it waits
        /// for BreakPage. Without columns the page is done.
        /// </summary>
        protected void EndColumn(bool final)
        {
            if (!_useColumns)
            {
                _pageDone = true;
                return;
            }
            if (_current.Count == 0)
            {
                if (final)
                {
                    _pageDone = true;
                }
                return;
            }

            float right = Settings.PageWidth - Settings.RightMargin;
            if (_columns.Count == 0 || _nextColumnX + _columnWidth <= right + 0.5f)
            {
                foreach (MixedLine line in _current)
                {
                    line.OffsetLine(_nextColumnX, 0);
                }
                _lines.AddRange(_current);
                _columns.Add(_current);
                _nextColumnX += _columnWidth + Settings.ColumnMargin;
                if (final || right - _nextColumnX < _usableWidth * 0.1f)
                {
                    _pageDone = true;
                }
                else
                {
                    StartColumn();
                }
            }
            else
            {
                _columnLines = _current;
                _longestLineWidth = _columnWidth;
                _yOffset = _columnBottom;
                _needsPageBreak = true;
                _pageDone = true;
            }
        }

        /// <summary>
        /// The next thing to lay out: rows or lines kept back first, then the document's lines
        /// (skipping the leftover marker of the previous page).
        /// </summary>
        protected PendingItem NextItem()
        {
            if (_state.Carry.Count > 0)
            {
                PendingItem carried = _state.Carry[0];
                _state.Carry.RemoveAt(0);
                return carried;
            }
            while (true)
            {
                string line = _doc.GetNextLine();
                bool transpose = _doc.TransposeNextLine();
                if (line == null)
                {
                    return null;
                }
                if (line == CARRY_MARKER)
                {
                    continue;
                }
                return new PendingItem { Line = line, Transpose = transpose };
            }
        }

        /// <summary>
        /// Puts an item back in front of everything else still to come.
        /// </summary>
        protected void CarryFront(PendingItem item)
        {
            _state.Carry.Insert(0, item);
        }

        protected void PlaceRows(List<Row> rows)
        {
            for (int i = 0; i < rows.Count; i++)
            {
                Row row = rows[i];
                if (!_columnEmpty && _y + row.Height > _maxY)
                {
                    CarryFront(new PendingItem { Rows = rows.GetRange(i, rows.Count - i) });
                    EndColumn(false);
                    return;
                }
                PlaceRow(row);
            }
        }

        protected void PlaceRow(Row row)
        {
            float x = (_useColumns ? 0f : Settings.LeftMargin) + row.Indent;
            float rtlOffset = 0f;
            if (IsRtl)
            {
                rtlOffset = Math.Max(0f, Settings.PageWidth - Settings.RightMargin - (Settings.LeftMargin + row.Indent + row.Width));
            }
            foreach (MixedLine line in row.Lines)
            {
                line.OffsetLine(x, _y);
                line.RtlOffset = rtlOffset;
                _current.Add(line);
            }
            _y += row.Height;
            _columnBottom = _y;
            _columnWidth = Math.Max(_columnWidth, row.Indent + row.Width);
            _columnEmpty = false;
            if (row.Indent + row.Width > _usableWidth + 0.5f)
            {
                _lineBreakOccurred = true;
            }
        }

        /// <summary>
        /// Lays out one line of a plain text document.
        /// </summary>
        protected virtual void ProcessLine(PendingItem item)
        {
            string line = ExpandTabs(item.Line, "    ");
            if (line.Trim().Length == 0)
            {
                PlaceRows(BlankRow(Settings.LyricsLineHeight));
                return;
            }

            List<ChordPos> chordLine = ParseChordLine(line, item.Transpose);
            if (chordLine != null)
            {
                // A chord line goes over the next line when that one is lyrics.
                PendingItem next = NextItem();
                if (next != null && next.Rows == null && IsLyricLine(next.Line))
                {
                    LinkedLine pair = MakePair(chordLine, ExpandTabs(next.Line, "    "), next.Transpose);
                    PlaceRows(LayoutLinked(pair, Settings.LyricsPaint, Settings.LyricsLineHeight, Settings.ChordsPaint, Settings.ChordsLineHeight, 0f));
                }
                else
                {
                    if (next != null)
                    {
                        CarryFront(next);
                    }
                    PlaceRows(LayoutLinked(ChordsOnly(line, chordLine), Settings.LyricsPaint, Settings.LyricsLineHeight, Settings.ChordsPaint, Settings.ChordsLineHeight, 0f));
                }
                return;
            }

            LinkedLine linked = ParseLinked(line, item.Transpose, false);
            PlaceRows(LayoutLinked(linked, Settings.LyricsPaint, Settings.LyricsLineHeight, Settings.ChordsPaint, Settings.ChordsLineHeight, 0f));
        }

        #endregion

        #region Parsing

        protected static string ExpandTabs(string line, string tab)
        {
            return line.IndexOf('\t') >= 0 ? line.Replace("\t", tab) : line;
        }

        private static string StripBrackets(string word)
        {
            if (word.Length > 2 && ((word[0] == '[' && word[word.Length - 1] == ']') || (word[0] == '(' && word[word.Length - 1] == ')')))
            {
                return word.Substring(1, word.Length - 2);
            }
            return word;
        }

        /// <summary>
        /// True when every word is a chord (brackets or parentheses around a chord allowed) or a
        /// bar line, repeat mark or similar, and there is at least one chord; the chords are added
        /// to chords (on false, chords is left as it was). Nothing is transposed.
        /// </summary>
        public bool PopulateChordLine(List<string> words, List<Chord> chords)
        {
            int found = 0;
            int start = chords.Count;
            foreach (string word in words)
            {
                if (string.IsNullOrEmpty(word) || _fillerRegex.IsMatch(word))
                {
                    continue;
                }
                string inner = StripBrackets(word);
                Chord chord = inner.Length > 0 ? Chord.ParseChord(inner, false, SourceLocale, DisplayLocale) : null;
                if (chord == null)
                {
                    chords.RemoveRange(start, chords.Count - start);
                    return false;
                }
                chords.Add(chord);
                found++;
            }
            return found > 0;
        }

        /// <summary>
        /// The chords of a chord line with the column each starts at, bar lines and the like as
        /// chords without a root; null when the line is not a chord line.
        /// </summary>
        protected List<ChordPos> ParseChordLine(string line, bool transpose)
        {
            List<ChordPos> result = new List<ChordPos>();
            int found = 0;
            foreach (Match match in _tokenRegex.Matches(line))
            {
                string word = match.Value;
                if (_fillerRegex.IsMatch(word))
                {
                    result.Add(new ChordPos(match.Index, TextChord(word)));
                    continue;
                }
                string inner = StripBrackets(word);
                Chord chord = inner.Length > 0 ? Chord.ParseChord(inner, false, SourceLocale, DisplayLocale) : null;
                if (chord == null)
                {
                    return null;
                }
                result.Add(new ChordPos(match.Index, chord));
                found++;
            }
            if (found == 0)
            {
                return null;
            }
            foreach (ChordPos pos in result)
            {
                CountAndTransform(pos.Chord, transpose);
            }
            return result;
        }

        protected bool IsLyricLine(string line)
        {
            if (line == null || line.Trim().Length == 0 || line == CARRY_MARKER)
            {
                return false;
            }
            List<Chord> chords = new List<Chord>();
            return !PopulateChordLine(new List<string>(_wordRegex.Split(line.Trim())), chords);
        }

        /// <summary>
        /// A chord that shows text and has no root, so transposing leaves it alone.
        /// </summary>
        protected Chord TextChord(string text)
        {
            return new Chord(Chord.INVALID, Chord.MAJOR, "", text, false, SourceLocale, DisplayLocale);
        }

        protected void CountAndTransform(Chord chord, bool transpose)
        {
            if (chord.RootNote == Chord.INVALID)
            {
                return;
            }
            if (Settings != null)
            {
                Settings.TotalNumberOfChords++;
            }
            if (transpose)
            {
                TransformChord(chord);
            }
        }

        /// <summary>
        /// Applies the song's transposition, capo and key to a chord read from the file.
        /// </summary>
        protected void TransformChord(Chord chord)
        {
            TextDisplaySettings ds = Settings?.DisplaySettings;
            if (ds == null)
            {
                return;
            }
            int keyValue = ds.DocKey != null ? ds.DocKey.KeyValue : -1;
            chord.Transform(_doc != null ? _doc.TransposeOffset : 0,
                ds.EnableTranspose ? ds.TransposeSteps : 0,
                ds.EnableCapo ? ds.Capo : 0,
                ds.TransposeKey == -1 ? keyValue : ds.TransposeKey,
                ds.DocKey != null && ds.DocKey.IsMinor,
                ds.UseSharps);
        }

        /// <summary>
        /// The chord of a [bracket]: a chord when the text reads as one; else, when annotations
        /// are allowed (ChordPro), the text itself shown as a chord ("[*Coda]" shows "Coda"); else
        /// null, and the bracket stays part of the lyrics.
        /// </summary>
        protected Chord ParseBracketChord(string content, bool transpose, bool annotations)
        {
            string text = content.Trim();
            if (text.Length == 0)
            {
                return null;
            }
            bool annotation = text[0] == '*';
            Chord chord = annotation ? null : Chord.ParseChord(text, false, SourceLocale, DisplayLocale);
            if (chord == null)
            {
                if (!annotations)
                {
                    return null;
                }
                return TextChord(annotation ? text.Substring(1) : text);
            }
            CountAndTransform(chord, transpose);
            return chord;
        }

        /// <summary>
        /// Positions of the highlight markers of a line that pair up, outside [brackets]; a run of
        /// three or more '=' is plain text, and a last marker without a partner too.
        /// </summary>
        protected static List<int> FindHighlightMarkers(string line)
        {
            List<int> markers = new List<int>();
            int i = 0;
            while (i < line.Length)
            {
                char c = line[i];
                if (c == '[')
                {
                    int close = line.IndexOf(']', i + 1);
                    if (close > i)
                    {
                        i = close + 1;
                        continue;
                    }
                }
                if (c == '=' && i + 1 < line.Length && line[i + 1] == '=')
                {
                    int run = i;
                    while (run < line.Length && line[run] == '=')
                    {
                        run++;
                    }
                    if (run - i == 2)
                    {
                        markers.Add(i);
                    }
                    i = run;
                    continue;
                }
                i++;
            }
            if (markers.Count % 2 == 1)
            {
                markers.RemoveAt(markers.Count - 1);
            }
            return markers;
        }

        /// <summary>
        /// Cuts a line into its plain and highlighted parts, in order; empty parts are left out.
        /// With keepMarkers the highlighted parts keep their "==" marks.
        /// </summary>
        public static List<HighlightPart> GetHighlightParts(string line, bool keepMarkers)
        {
            List<HighlightPart> parts = new List<HighlightPart>();
            if (line == null)
            {
                return parts;
            }
            List<int> markers = FindHighlightMarkers(line);
            int start = 0;
            for (int m = 0; m + 1 < markers.Count; m += 2)
            {
                int open = markers[m];
                int close = markers[m + 1];
                if (open > start)
                {
                    parts.Add(new HighlightPart(line.Substring(start, open - start), false, start));
                }
                int textStart = open + HIGHLIGHT_MARKER.Length;
                if (close > textStart)
                {
                    if (keepMarkers)
                    {
                        parts.Add(new HighlightPart(line.Substring(open, close + HIGHLIGHT_MARKER.Length - open), true, open));
                    }
                    else
                    {
                        parts.Add(new HighlightPart(line.Substring(textStart, close - textStart), true, textStart));
                    }
                }
                start = close + HIGHLIGHT_MARKER.Length;
            }
            if (start < line.Length || parts.Count == 0)
            {
                parts.Add(new HighlightPart(line.Substring(Math.Min(start, line.Length)), false, start));
            }
            return parts;
        }

        /// <summary>
        /// Reads the directive that starts at braceIndex, e.g. "{title: Song}" or "{soc}". The
        /// name ends at the first ':' or white space and is lower-cased; the argument is the rest
        /// up to the closing brace, trimmed. Null when there is no closing brace, no name, or text
        /// other than white space before the brace.
        /// </summary>
        public static ChordProKeyword GetChordProKeyword(string line, int braceIndex)
        {
            if (line == null || braceIndex < 0 || braceIndex >= line.Length || line[braceIndex] != '{')
            {
                return null;
            }
            for (int i = 0; i < braceIndex; i++)
            {
                if (!char.IsWhiteSpace(line[i]))
                {
                    return null;
                }
            }
            int end = line.IndexOf('}', braceIndex + 1);
            if (end < 0)
            {
                return null;
            }
            int nameEnd = braceIndex + 1;
            while (nameEnd < end && line[nameEnd] != ':' && !char.IsWhiteSpace(line[nameEnd]))
            {
                nameEnd++;
            }
            string name = line.Substring(braceIndex + 1, nameEnd - braceIndex - 1).Trim().ToLowerInvariant();
            if (name.Length == 0)
            {
                return null;
            }
            string argument = nameEnd < end ? line.Substring(nameEnd + 1, end - nameEnd - 1).Trim() : "";
            return new ChordProKeyword(name, argument);
        }

        /// <summary>
        /// Reads a line with [chord] brackets and highlight markers into lyrics, chords over
        /// lyric positions and highlighted ranges.
        /// </summary>
        protected LinkedLine ParseLinked(string line, bool transpose, bool annotations)
        {
            LinkedLine linked = new LinkedLine();
            StringBuilder sb = new StringBuilder(line.Length);
            List<int> markers = FindHighlightMarkers(line);
            int m = 0;
            int highlightStart = -1;
            int i = 0;
            while (i < line.Length)
            {
                if (m < markers.Count && markers[m] == i)
                {
                    if (highlightStart < 0)
                    {
                        highlightStart = sb.Length;
                    }
                    else
                    {
                        if (sb.Length > highlightStart)
                        {
                            linked.Highlights.Add(new[] { highlightStart, sb.Length });
                        }
                        highlightStart = -1;
                    }
                    m++;
                    i += HIGHLIGHT_MARKER.Length;
                    continue;
                }
                char c = line[i];
                if (c == '[')
                {
                    int close = line.IndexOf(']', i + 1);
                    if (close > i + 1)
                    {
                        Chord chord = ParseBracketChord(line.Substring(i + 1, close - i - 1), transpose, annotations);
                        if (chord != null)
                        {
                            linked.Chords.Add(new ChordPos(sb.Length, chord));
                            i = close + 1;
                            continue;
                        }
                    }
                }
                sb.Append(c);
                i++;
            }
            linked.Lyrics = sb.ToString();
            return linked;
        }

        /// <summary>
        /// A chord line over a lyric line: each chord stands over the lyric character in its
        /// column (the lyrics are padded with spaces when the chords run further).
        /// </summary>
        protected LinkedLine MakePair(List<ChordPos> chords, string lyricLine, bool transpose)
        {
            LinkedLine linked = ParseLinked(lyricLine, transpose, false);
            // Column in the raw lyric line to index in the lyrics without markers.
            List<int> markers = FindHighlightMarkers(lyricLine);
            StringBuilder lyrics = new StringBuilder(linked.Lyrics);
            foreach (ChordPos pos in chords)
            {
                int removed = 0;
                foreach (int marker in markers)
                {
                    if (marker < pos.Index)
                    {
                        removed += Math.Min(HIGHLIGHT_MARKER.Length, pos.Index - marker);
                    }
                }
                int index = pos.Index - removed;
                while (lyrics.Length < index)
                {
                    lyrics.Append(' ');
                }
                linked.Chords.Add(new ChordPos(index, pos.Chord));
            }
            linked.Chords.Sort((a, b) => a.Index.CompareTo(b.Index));
            linked.Lyrics = lyrics.ToString();
            return linked;
        }

        /// <summary>
        /// A chord line on its own: the chords keep their columns over blank lyrics.
        /// </summary>
        protected LinkedLine ChordsOnly(string line, List<ChordPos> chords)
        {
            LinkedLine linked = new LinkedLine();
            linked.Lyrics = new string(' ', line.Length);
            linked.Chords.AddRange(chords);
            return linked;
        }

        #endregion

        #region Laying out lines

        protected List<Row> BlankRow(float height)
        {
            return new List<Row> { new Row { Height = height } };
        }

        /// <summary>
        /// One line of text in one paint, not wrapped.
        /// </summary>
        protected List<Row> TextRow(string text, Paint paint, float height, float indent)
        {
            Row row = new Row { Height = height, Indent = indent };
            if (paint != null && !string.IsNullOrEmpty(text))
            {
                MixedLine line = new MixedLine(text, 0f, height, paint);
                row.Lines.Add(line);
                row.Width = line.GetWidth();
            }
            return new List<Row> { row };
        }

        /// <summary>
        /// Lays out a line of lyrics and chords into rows (more than one when it is wrapped):
        /// chords over the lyrics, or inside them when TextConfig.PlaceChordsAbove is off.
        /// </summary>
        protected List<Row> LayoutLinked(LinkedLine linked, Paint lyricPaint, float lyricHeight, Paint chordPaint, float chordHeight, float indent)
        {
            List<Row> rows = new List<Row>();
            bool hasLyrics = linked.Lyrics.Trim().Length > 0;
            bool hadChords = linked.Chords.Count > 0;
            bool showChords = ShowChords && hadChords && chordPaint != null;
            if (!showChords && hadChords)
            {
                linked = new LinkedLine { Lyrics = linked.Lyrics, Highlights = linked.Highlights };
            }
            if (!hasLyrics && !showChords)
            {
                // A blank line stays a gap; a line of hidden chords goes away.
                if (!hadChords)
                {
                    rows.AddRange(BlankRow(lyricHeight));
                }
                return rows;
            }
            if (!ShowLyrics && !showChords)
            {
                return rows;
            }

            float maxWidth = Math.Max(1f, _usableWidth - indent);
            if (showChords && !TextConfig.PlaceChordsAbove && ShowLyrics)
            {
                return LayoutInline(linked, lyricPaint, lyricHeight, chordPaint, chordHeight, indent, maxWidth);
            }

            foreach (LinkedLine segment in Wrap(linked, lyricPaint, chordPaint, maxWidth))
            {
                rows.Add(MakeRow(segment, lyricPaint, lyricHeight, chordPaint, chordHeight, indent));
            }
            return rows;
        }

        /// <summary>
        /// Lyrics padded so that no chord overlaps the one before it, and the x of each chord.
        /// </summary>
        protected float Arrange(LinkedLine linked, Paint lyricPaint, Paint chordPaint, out StringBuilder lyrics, out float[] xs, out List<int[]> highlights)
        {
            lyrics = new StringBuilder(linked.Lyrics);
            highlights = new List<int[]>();
            foreach (int[] range in linked.Highlights)
            {
                highlights.Add(new[] { range[0], range[1] });
            }
            int count = linked.Chords.Count;
            xs = new float[count];
            int[] indices = new int[count];
            for (int k = 0; k < count; k++)
            {
                indices[k] = linked.Chords[k].Index;
            }

            float spaceWidth = lyricPaint.MeasureWidth(TextConstants.SPACE);
            float thinSpaceWidth = lyricPaint.MeasureWidth(TextConstants.THIN_SPACE);
            float dashWidth = lyricPaint.MeasureWidth(TextConstants.DASH);
            float boxLineWidth = lyricPaint.MeasureWidth(TextConstants.BOX_LINE);

            float previousEnd = 0f;
            float right = 0f;
            for (int k = 0; k < count; k++)
            {
                int index = Math.Max(0, indices[k]);
                while (lyrics.Length < index)
                {
                    lyrics.Append(' ');
                }
                float position = lyricPaint.MeasureWidth(lyrics.ToString(0, index));
                if (k > 0 && position < previousEnd + CHORD_SPACING)
                {
                    int before = lyrics.Length;
                    OffsetLyrics(lyrics, index, lyrics.Length, previousEnd + CHORD_SPACING - position, spaceWidth, thinSpaceWidth, dashWidth, boxLineWidth);
                    int inserted = lyrics.Length - before;
                    if (inserted > 0)
                    {
                        for (int j = k; j < count; j++)
                        {
                            if (indices[j] >= index)
                            {
                                indices[j] += inserted;
                            }
                        }
                        foreach (int[] range in highlights)
                        {
                            if (range[0] >= index)
                            {
                                range[0] += inserted;
                            }
                            if (range[1] > index)
                            {
                                range[1] += inserted;
                            }
                        }
                        index += inserted;
                        position = lyricPaint.MeasureWidth(lyrics.ToString(0, index));
                    }
                    position = Math.Max(position, previousEnd + CHORD_SPACING);
                }
                xs[k] = position;
                previousEnd = position + chordPaint.MeasureWidth(linked.Chords[k].Chord.FullText);
                right = Math.Max(right, previousEnd);
            }
            return right;
        }

        /// <summary>
        /// The width a linked line takes (chords and lyrics) when laid out in one row.
        /// </summary>
        protected float MeasureLinked(LinkedLine linked, Paint lyricPaint, Paint chordPaint)
        {
            float chordsRight = 0f;
            string text = linked.Lyrics;
            if (linked.Chords.Count > 0 && chordPaint != null)
            {
                StringBuilder lyrics;
                float[] xs;
                List<int[]> highlights;
                chordsRight = Arrange(linked, lyricPaint, chordPaint, out lyrics, out xs, out highlights);
                text = lyrics.ToString();
            }
            float lyricsWidth = ShowLyrics ? lyricPaint.MeasureWidth(text.TrimEnd()) : 0f;
            return Math.Max(chordsRight, lyricsWidth);
        }

        /// <summary>
        /// Cuts a linked line into pieces that each fit maxWidth, at word starts where possible.
        /// </summary>
        protected List<LinkedLine> Wrap(LinkedLine linked, Paint lyricPaint, Paint chordPaint, float maxWidth)
        {
            List<LinkedLine> segments = new List<LinkedLine>();
            LinkedLine rest = linked;
            while (true)
            {
                if (MeasureLinked(rest, lyricPaint, chordPaint) <= maxWidth)
                {
                    segments.Add(rest);
                    break;
                }
                _lineBreakOccurred = true;
                if (!TextConfig.WrapText)
                {
                    segments.Add(rest);
                    break;
                }
                int cut = FindBreak(rest, lyricPaint, chordPaint, maxWidth);
                if (cut <= 0 || cut >= rest.Lyrics.Length)
                {
                    segments.Add(rest);
                    break;
                }
                LinkedLine first;
                LinkedLine second;
                Split(rest, cut, out first, out second);
                segments.Add(first);
                rest = second;
            }
            return segments;
        }

        private int FindBreak(LinkedLine linked, Paint lyricPaint, Paint chordPaint, float maxWidth)
        {
            string lyrics = linked.Lyrics;
            // Word starts and chords standing after a space (a line of chords has only those),
            // the latest first.
            SortedSet<int> candidates = new SortedSet<int>();
            for (int cut = 1; cut < lyrics.Length; cut++)
            {
                if (lyrics[cut] != ' ' && lyrics[cut - 1] == ' ')
                {
                    candidates.Add(cut);
                }
            }
            foreach (ChordPos pos in linked.Chords)
            {
                if (pos.Index > 0 && pos.Index < lyrics.Length && lyrics[pos.Index - 1] == ' ')
                {
                    candidates.Add(pos.Index);
                }
            }
            foreach (int cut in candidates.Reverse())
            {
                if (lyricPaint.MeasureWidth(lyrics.Substring(0, cut).TrimEnd()) > maxWidth)
                {
                    continue;
                }
                LinkedLine first;
                LinkedLine second;
                Split(linked, cut, out first, out second);
                if (MeasureLinked(first, lyricPaint, chordPaint) <= maxWidth)
                {
                    return cut;
                }
            }
            // One long word: cut it where it stops fitting.
            for (int cut = lyrics.Length - 1; cut > 1; cut--)
            {
                LinkedLine first;
                LinkedLine second;
                Split(linked, cut, out first, out second);
                if (first.Lyrics.Trim().Length > 0 && MeasureLinked(first, lyricPaint, chordPaint) <= maxWidth)
                {
                    return cut;
                }
            }
            return lyrics.Length > 1 ? 1 : 0;
        }

        /// <summary>
        /// The part before cut and the part from cut on; the second part loses its leading
        /// spaces, and chords standing on them move to its start.
        /// </summary>
        protected static void Split(LinkedLine linked, int cut, out LinkedLine first, out LinkedLine second)
        {
            first = new LinkedLine { Lyrics = linked.Lyrics.Substring(0, cut).TrimEnd() };
            string rest = linked.Lyrics.Substring(cut);
            int lead = rest.Length - rest.TrimStart(' ').Length;
            foreach (ChordPos pos in linked.Chords)
            {
                if (pos.Index >= cut)
                {
                    // Spaces under a chord are kept, so chords keep their gaps.
                    lead = Math.Min(lead, pos.Index - cut);
                }
            }
            second = new LinkedLine { Lyrics = rest.Substring(lead) };
            foreach (ChordPos pos in linked.Chords)
            {
                if (pos.Index < cut)
                {
                    first.Chords.Add(new ChordPos(pos.Index, pos.Chord));
                }
                else
                {
                    second.Chords.Add(new ChordPos(Math.Max(0, pos.Index - cut - lead), pos.Chord));
                }
            }
            foreach (int[] range in linked.Highlights)
            {
                int start = Math.Min(range[0], first.Lyrics.Length);
                int end = Math.Min(range[1], first.Lyrics.Length);
                if (end > start)
                {
                    first.Highlights.Add(new[] { start, end });
                }
                start = Math.Max(0, range[0] - cut - lead);
                end = Math.Min(second.Lyrics.Length, range[1] - cut - lead);
                if (end > start)
                {
                    second.Highlights.Add(new[] { start, end });
                }
            }
        }

        /// <summary>
        /// One row: the chord line (when there are chords to show) over the lyric line (when
        /// there are lyrics to show).
        /// </summary>
        protected Row MakeRow(LinkedLine linked, Paint lyricPaint, float lyricHeight, Paint chordPaint, float chordHeight, float indent)
        {
            Row row = new Row { Indent = indent };
            bool showChords = linked.Chords.Count > 0 && chordPaint != null;
            string lyricsText = linked.Lyrics;
            List<int[]> highlights = linked.Highlights;
            float y = 0f;

            if (showChords)
            {
                StringBuilder lyrics;
                float[] xs;
                float right = Arrange(linked, lyricPaint, chordPaint, out lyrics, out xs, out highlights);
                lyricsText = lyrics.ToString();
                y = chordHeight;
                List<TextWord> words = new List<TextWord>();
                for (int k = 0; k < xs.Length; k++)
                {
                    Chord chord = linked.Chords[k].Chord;
                    if (string.IsNullOrEmpty(chord.FullText))
                    {
                        continue;
                    }
                    words.Add(new ChordWord(chord, xs[k], y, ChordPaintFor(chordPaint), chord.RootNote == Chord.INVALID ? null : Settings.ChordHighlight, CHORD_HIGHLIGHT_MARGIN));
                }
                if (words.Count > 0)
                {
                    row.Lines.Add(new MixedLine(words));
                }
                row.Width = right;
            }

            if (ShowLyrics && lyricsText.Trim().Length > 0)
            {
                y += lyricHeight;
                List<TextWord> words = LyricWords(lyricsText.TrimEnd(), highlights, y, lyricPaint);
                row.Lines.Add(new MixedLine(words));
                row.Width = Math.Max(row.Width, lyricPaint.MeasureWidth(lyricsText.TrimEnd()));
            }

            row.Height = y > 0f ? y : lyricHeight;
            return row;
        }

        /// <summary>
        /// Hook for a different chord paint (ChordProPage's chord colour).
        /// </summary>
        protected virtual Paint ChordPaintFor(Paint chordPaint)
        {
            return chordPaint;
        }

        /// <summary>
        /// The words of a lyric line: plain runs as TextWords, highlighted runs as HighlightWords.
        /// </summary>
        protected List<TextWord> LyricWords(string lyrics, List<int[]> highlights, float y, Paint paint)
        {
            List<TextWord> words = new List<TextWord>();
            List<int[]> ranges = new List<int[]>();
            foreach (int[] range in highlights)
            {
                int start = Math.Max(0, Math.Min(range[0], lyrics.Length));
                int end = Math.Max(start, Math.Min(range[1], lyrics.Length));
                if (end > start)
                {
                    ranges.Add(new[] { start, end });
                }
            }
            ranges.Sort((a, b) => a[0].CompareTo(b[0]));

            int position = 0;
            foreach (int[] range in ranges)
            {
                if (range[0] < position)
                {
                    continue;
                }
                if (range[0] > position)
                {
                    words.Add(new TextWord(lyrics.Substring(position, range[0] - position), paint.MeasureWidth(lyrics.Substring(0, position)), y, paint));
                }
                float x = paint.MeasureWidth(lyrics.Substring(0, range[0]));
                TextWord section = new TextWord(lyrics.Substring(range[0], range[1] - range[0]), x - HIGHLIGHT_MARGIN, y, paint);
                words.Add(new HighlightWord(new List<TextWord> { section }, x - HIGHLIGHT_MARGIN, y, paint, Settings.HighlightPaint, HIGHLIGHT_MARGIN));
                position = range[1];
            }
            if (position < lyrics.Length)
            {
                words.Add(new TextWord(lyrics.Substring(position), paint.MeasureWidth(lyrics.Substring(0, position)), y, paint));
            }
            return words;
        }

        /// <summary>
        /// Chords inside the lyrics (TextConfig.PlaceChordsAbove off): "[G]" in the chord paint
        /// (without the brackets when TextConfig.HideChordBrackets is on) followed by the words it
        /// stood over, wrapped word by word.
        /// </summary>
        protected List<Row> LayoutInline(LinkedLine linked, Paint lyricPaint, float lyricHeight, Paint chordPaint, float chordHeight, float indent, float maxWidth)
        {
            float height = Math.Max(lyricHeight, chordHeight);
            // Pieces in order: chord pieces and lyric pieces cut at word ends and highlight edges.
            List<Tuple<string, Chord, bool>> pieces = new List<Tuple<string, Chord, bool>>();
            List<int> cuts = new List<int> { 0, linked.Lyrics.Length };
            foreach (ChordPos pos in linked.Chords)
            {
                cuts.Add(Math.Min(pos.Index, linked.Lyrics.Length));
            }
            foreach (int[] range in linked.Highlights)
            {
                cuts.Add(Math.Min(range[0], linked.Lyrics.Length));
                cuts.Add(Math.Min(range[1], linked.Lyrics.Length));
            }
            for (int i = 1; i < linked.Lyrics.Length; i++)
            {
                if (linked.Lyrics[i - 1] == ' ' && linked.Lyrics[i] != ' ')
                {
                    cuts.Add(i);
                }
            }
            cuts.Sort();
            int chordIndex = 0;
            for (int c = 0; c < cuts.Count; c++)
            {
                int at = cuts[c];
                while (chordIndex < linked.Chords.Count && Math.Min(linked.Chords[chordIndex].Index, linked.Lyrics.Length) == at)
                {
                    pieces.Add(Tuple.Create<string, Chord, bool>(null, linked.Chords[chordIndex].Chord, false));
                    chordIndex++;
                }
                if (c + 1 < cuts.Count && cuts[c + 1] > at)
                {
                    bool highlighted = false;
                    foreach (int[] range in linked.Highlights)
                    {
                        if (at >= range[0] && at < range[1])
                        {
                            highlighted = true;
                        }
                    }
                    pieces.Add(Tuple.Create<string, Chord, bool>(linked.Lyrics.Substring(at, cuts[c + 1] - at), null, highlighted));
                }
            }

            List<Row> rows = new List<Row>();
            List<TextWord> words = new List<TextWord>();
            float x = 0f;
            Paint chordWordPaint = ChordPaintFor(chordPaint);
            foreach (Tuple<string, Chord, bool> piece in pieces)
            {
                List<TextWord> pieceWords = new List<TextWord>();
                float pieceWidth;
                if (piece.Item2 != null)
                {
                    Chord chord = piece.Item2;
                    bool brackets = !TextConfig.HideChordBrackets;
                    float open = brackets ? chordWordPaint.MeasureWidth("[") : 0f;
                    float chordWidth = chordWordPaint.MeasureWidth(chord.FullText);
                    if (brackets)
                    {
                        pieceWords.Add(new TextWord("[", 0f, height, chordWordPaint));
                    }
                    pieceWords.Add(new ChordWord(chord, open, height, chordWordPaint, chord.RootNote == Chord.INVALID ? null : Settings.ChordHighlight, CHORD_HIGHLIGHT_MARGIN));
                    if (brackets)
                    {
                        pieceWords.Add(new TextWord("]", open + chordWidth, height, chordWordPaint));
                    }
                    pieceWidth = open + chordWidth + (brackets ? chordWordPaint.MeasureWidth("]") : 0f);
                }
                else
                {
                    string text = piece.Item1;
                    if (x == 0f && words.Count == 0)
                    {
                        text = text.TrimStart(' ');
                        if (text.Length == 0)
                        {
                            continue;
                        }
                    }
                    pieceWidth = lyricPaint.MeasureWidth(text);
                    if (piece.Item3)
                    {
                        TextWord section = new TextWord(text, -HIGHLIGHT_MARGIN, height, lyricPaint);
                        pieceWords.Add(new HighlightWord(new List<TextWord> { section }, -HIGHLIGHT_MARGIN, height, lyricPaint, Settings.HighlightPaint, HIGHLIGHT_MARGIN));
                    }
                    else
                    {
                        pieceWords.Add(new TextWord(text, 0f, height, lyricPaint));
                    }
                }

                if (words.Count > 0 && x + pieceWidth > maxWidth + 0.5f)
                {
                    _lineBreakOccurred = true;
                    if (TextConfig.WrapText)
                    {
                        rows.Add(InlineRow(words, x, height, indent));
                        words = new List<TextWord>();
                        x = 0f;
                    }
                }
                foreach (TextWord word in pieceWords)
                {
                    word.Offset(x, 0f);
                    words.Add(word);
                }
                x += pieceWidth;
            }
            if (words.Count > 0 || rows.Count == 0)
            {
                rows.Add(InlineRow(words, x, height, indent));
            }
            return rows;
        }

        private static Row InlineRow(List<TextWord> words, float width, float height, float indent)
        {
            Row row = new Row { Height = height, Width = width, Indent = indent };
            if (words.Count > 0)
            {
                row.Lines.Add(new MixedLine(words));
            }
            return row;
        }

        /// <summary>
        /// Makes room before a chord: inserts padding at index into sb so that the text from index
        /// on moves right by at least offset, and returns how far it moved. Inside a word the gap
        /// is a dash followed by box-drawing lines (the word visibly continues); elsewhere it is
        /// spaces, topped up with thin spaces. length is the logical length of sb (at most
        /// sb.Length). Nothing is inserted for an offset of zero or less or unknown widths.
        /// </summary>
        public static float OffsetLyrics(StringBuilder sb, int index, int length, float offset, float spaceWidth,
            float thinSpaceWidth, float dashWidth, float boxLineWidth)
        {
            if (offset <= 0f || sb == null)
            {
                return 0f;
            }
            length = Math.Min(length, sb.Length);
            index = Math.Max(0, Math.Min(index, length));
            bool inWord = index > 0 && index < length && !char.IsWhiteSpace(sb[index - 1]) && !char.IsWhiteSpace(sb[index]);

            if (inWord && dashWidth > 0f)
            {
                StringBuilder pad = new StringBuilder(TextConstants.DASH);
                float applied = dashWidth;
                if (applied < offset)
                {
                    float unit = boxLineWidth > 0f ? boxLineWidth : dashWidth;
                    string fill = boxLineWidth > 0f ? TextConstants.BOX_LINE : TextConstants.DASH;
                    int count = (int)Math.Ceiling((offset - applied) / unit);
                    for (int i = 0; i < count; i++)
                    {
                        pad.Append(fill);
                    }
                    applied += count * unit;
                }
                sb.Insert(index, pad.ToString());
                return applied;
            }

            if (spaceWidth <= 0f)
            {
                return 0f;
            }
            int spaces = (int)(offset / spaceWidth);
            float rest = offset - spaces * spaceWidth;
            int thinSpaces = 0;
            if (rest > 0.01f)
            {
                if (thinSpaceWidth > 0f)
                {
                    thinSpaces = (int)Math.Ceiling(rest / thinSpaceWidth);
                }
                else
                {
                    spaces++;
                }
            }
            sb.Insert(index, new string(TextConstants.SPACE_CHAR, spaces) + new string(TextConstants.THIN_SPACE_CHAR, thinSpaces));
            return spaces * spaceWidth + thinSpaces * Math.Max(0f, thinSpaceWidth);
        }

        #endregion
    }
}
