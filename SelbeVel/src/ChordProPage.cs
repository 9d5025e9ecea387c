/*
 * Lays out one ChordPro page by hooking TextPage's build: Build stores the ChordPro settings,
 * OnDocumentStart resets the section state, AddHeader writes the titles, and ProcessLine turns
 * each pending line into rows, either as a directive or as lyrics with chords. The section state
 * (InChorus, InTab, ChorusLines) lives on the shared ChordProSettings, while colours and italics
 * live on the base class's per-build _state. A {chorus} directive re-queues the recorded chorus
 * lines at the front of the pending queue, so they pass through ProcessLine a second time. Pages
 * that get their lines without a Build must call PreBuild before OnEndOfPage adds the footer.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace SelbeVel
{
    /// <summary>
    /// A page of a ChordPro document. On top of TextPage's layout it handles the directives left
    /// in the text after loading (ChordProDocument.ProcessKeyword keeps everything that is not
    /// song metadata): comments ({c}, {ci}, {cb}, {highlight}), chorus sections ({soc}/{eoc},
    /// drawn indented in the chorus paint and remembered so that {chorus} can repeat them under a
    /// "Chorus" label), tab sections ({sot}/{eot}, fixed width, no chord parsing), verse and
    /// bridge labels, italic sections, page and column breaks ({np}, {colb}), text and chord
    /// colours, sizes and fonts, and {transpose}. Unknown directives are not drawn. Chords are the
    /// [bracket] ones; bracket text that is no chord is drawn as a chord that does not transpose.
    /// The first page shows the titles, subtitles and artists; every page shows the footer (or the
    /// copyright) at the bottom.
    /// </summary>
    public class ChordProPage : TextPage
    {
        /// <summary>
        /// Null until Build, PreBuild or the setter supplies it; while it is null, AddHeader and
        /// ProcessLine fall back to plain TextPage behaviour and FooterText returns null.
        /// </summary>
        private ChordProSettings _cp;
        /// <summary>
        /// Keeps OnEndOfPage from adding a second footer line when it is called more than once for
        /// the same page.
        /// </summary>
        private bool _footerAdded;

        public ChordProPage(ChordProDocument doc, int pageIndex) : base(doc, pageIndex)
        {
        }

        /// <summary>
        /// Lets a page created outside Build receive its settings; PreBuild can also derive them
        /// from Settings.
        /// </summary>
        public ChordProSettings CpSettings
        {
            get { return _cp; }
            set { _cp = value; }
        }

        /// <summary>
        /// Null when the page belongs to another document type, which makes the size and font
        /// directives do nothing.
        /// </summary>
        private ChordProDocument CpDocument => _doc as ChordProDocument;

        public string Build(ChordProDocument doc, ChordProSettings s)
        {
            // This must be set before base.Build runs, because the overrides below check _cp and
            // behave like TextPage when it is null.
            _cp = s;
            return base.Build(doc, s);
        }

        public void BreakPage(ChordProDocument doc)
        {
            base.BreakPage(doc);
        }

        /// <summary>
        /// Prepares a page that gets its lines without a Build (the last column handed on by
        /// BreakPage), so that OnEndOfPage can finish it.
        /// </summary>
        public void PreBuild()
        {
            // Each of the two settings references fills in the other when one is missing, so
            // InitMetrics sees a consistent pair; with neither set, the page stays unmeasured.
            if (_cp == null)
            {
                _cp = Settings as ChordProSettings;
            }
            if (Settings == null)
            {
                Settings = _cp;
            }
            if (Settings != null)
            {
                InitMetrics();
            }
        }

        /// <summary>
        /// Puts the footer (or, without one, the copyright) centred at the bottom of the page,
        /// once.
        /// </summary>
        public void OnEndOfPage()
        {
            if (_footerAdded || Settings == null)
            {
                return;
            }
            string text = FooterText();
            if (text == null || Settings.MetaPaint == null)
            {
                return;
            }
            _footerAdded = true;
            Paint paint = Settings.MetaPaint;
            float width = paint.MeasureWidth(text);
            // Centres the text but never starts it left of the margin: on a 600-wide page a
            // 100-wide footer starts at 250, and a 700-wide one starts at LeftMargin.
            float x = Math.Max(Settings.LeftMargin, (Settings.PageWidth - width) / 2f);
            // The line sits at the bottom margin; FooterHeight reserves room for it during layout.
            _lines.Add(new MixedLine(text, x, Settings.PageHeight - Settings.BottomMargin, paint));
        }

        private string FooterText()
        {
            if (_cp == null || !ShowMeta)
            {
                return null;
            }
            if (!string.IsNullOrEmpty(_cp.Footer))
            {
                return _cp.Footer;
            }
            if (!string.IsNullOrEmpty(_cp.CopyRight))
            {
                return "\u00A9 " + _cp.CopyRight;
            }
            return null;
        }

        protected override float FooterHeight()
        {
            // This has to agree with FooterText, so the page reserves footer space exactly when
            // OnEndOfPage will draw something.
            return FooterText() != null ? Settings.MetaLineHeight : 0f;
        }

        protected override void OnDocumentStart()
        {
            if (_cp != null)
            {
                // Measuring (AutoSizeFont) walks the sections too; start outside all of them.
                _cp.InChorus = false;
                _cp.InTab = false;
                _cp.ChorusDefined = false;
                // Lines recorded during an earlier pass would otherwise be replayed by a {chorus}
                // that comes before any {soc}.
                _cp.ChorusLines.Clear();
            }
        }

        protected override void AddHeader()
        {
            if (_cp == null)
            {
                base.AddHeader();
                return;
            }
            // Each title and subtitle goes on its own line, while all artists share one line:
            // ["A", "B"] gives "A, B".
            if (ShowTitle)
            {
                foreach (string title in _cp.Titles)
                {
                    AddHeaderLine(title, Settings.TitlePaint, Settings.TitleLineHeight);
                }
            }
            if (ShowMeta)
            {
                foreach (string subtitle in _cp.Subtitles)
                {
                    AddHeaderLine(subtitle, Settings.MetaPaint, Settings.MetaLineHeight);
                }
                if (_cp.Artists.Count > 0)
                {
                    AddHeaderLine(string.Join(", ", _cp.Artists), Settings.MetaPaint, Settings.MetaLineHeight);
                }
            }
            EndHeader();
        }

        protected override Paint ChordPaintFor(Paint chordPaint)
        {
            // With no chord colour set, or no _state yet, Colored returns the chord paint
            // unchanged.
            return Colored(chordPaint, _state?.ChordColor);
        }

        /// <summary>
        /// A copy of paint in another colour (kept, so each colour is made once per build).
        /// </summary>
        private Paint Colored(Paint paint, int? color)
        {
            if (paint == null || color == null || _state == null)
            {
                return paint;
            }
            // The key pairs the base paint's hash code with the ARGB value, for example
            // "12345:-65536" for opaque red (0xFFFF0000).
            string key = paint.GetHashCode() + ":" + color.Value;
            Paint colored;
            if (!_state.ColoredPaints.TryGetValue(key, out colored))
            {
                colored = new Paint(paint);
                colored.Color = color.Value;
                // The copy's brush has to be refreshed after its colour changes, or it would keep
                // drawing in the old colour.
                colored.UpdateBrush();
                _state.ColoredPaints[key] = colored;
            }
            return colored;
        }

        /// <summary>
        /// The indent is the width of the _cp.Tab string in the lyric paint, and zero when there is
        /// no lyric paint.
        /// </summary>
        private float ChorusIndent => Settings.LyricsPaint != null ? Settings.LyricsPaint.MeasureWidth(_cp.Tab) : 0f;

        /// <summary>
        /// The lyric paint in effect: chorus, italic or plain, in the text colour if one is set.
        /// </summary>
        private Paint LyricPaint(bool chorus, out float height)
        {
            Paint paint;
            // Precedence runs chorus, then italic, then plain; a chorus or italic paint that is
            // not set falls through to the next choice.
            if (chorus && _cp.ChorusPaint != null)
            {
                paint = _cp.ChorusPaint;
                height = _cp.ChorusLineHeight;
            }
            else if (_state.Italic && _cp.ItalicLyricsPaint != null)
            {
                paint = _cp.ItalicLyricsPaint;
                height = _cp.ItalicLyricsLineHeight;
            }
            else
            {
                paint = Settings.LyricsPaint;
                height = Settings.LyricsLineHeight;
            }
            return Colored(paint, _state.LyricsColor);
        }

        protected override void ProcessLine(PendingItem item)
        {
            if (_cp == null)
            {
                base.ProcessLine(item);
                return;
            }
            string raw = item.Line;
            string trimmed = raw.Trim();

            // Only lines that start with '{' after trimming are tried as directives; when
            // GetChordProKeyword returns null, the line falls through and is drawn as text.
            if (trimmed.StartsWith("{"))
            {
                ChordProKeyword keyword = GetChordProKeyword(raw, raw.IndexOf('{'));
                if (keyword != null)
                {
                    int id = keyword.KeywordId;
                    // Directives inside a chorus are recorded so that a replay repeats comments
                    // and colour changes too. The chorus start, end and repeat directives are left
                    // out so a replay cannot reopen or nest a chorus, and replayed lines are never
                    // recorded again.
                    if (_cp.InChorus && !item.ChorusReplay && id != ChordProKeyword.KEYWORD_START_CHORUS &&
                        id != ChordProKeyword.KEYWORD_END_CHORUS && id != ChordProKeyword.KEYWORD_CHORUS)
                    {
                        _cp.ChorusLines.Add(raw);
                    }
                    ProcessDirective(keyword, id, item);
                    return;
                }
            }

            // Replayed lines get the chorus paint and indent even though InChorus is false by
            // then.
            bool chorus = _cp.InChorus || item.ChorusReplay;
            if (_cp.InChorus && !item.ChorusReplay)
            {
                _cp.ChorusLines.Add(raw);
            }

            // Tab lines are recorded above when inside a chorus, but they are drawn without chord
            // parsing and without indent: tabs become four spaces and trailing spaces are dropped.
            if (_cp.InTab)
            {
                Paint tabPaint = _cp.FixedWidthPaint ?? Settings.LyricsPaint;
                float tabHeight = _cp.FixedWidthPaint != null ? _cp.FixedWidthLineHeight : Settings.LyricsLineHeight;
                PlaceRows(TextRow(ExpandTabs(raw, "    ").TrimEnd(), tabPaint, tabHeight, 0f));
                return;
            }

            float lyricHeight;
            Paint lyricPaint = LyricPaint(chorus, out lyricHeight);
            // An empty line still takes a full line height of the current lyric paint, so it shows
            // as a gap.
            if (trimmed.Length == 0)
            {
                PlaceRows(BlankRow(lyricHeight));
                return;
            }

            // Tabs are expanded with _cp.Tab before parsing, so the chord positions match the
            // expanded text.
            LinkedLine linked = ParseLinked(ExpandTabs(raw, _cp.Tab), item.Transpose, true);
            PlaceRows(LayoutLinked(linked, lyricPaint, lyricHeight, Settings.ChordsPaint, Settings.ChordsLineHeight, chorus ? ChorusIndent : 0f));
        }

        private void ProcessDirective(ChordProKeyword keyword, int id, PendingItem item)
        {
            // A directive without an argument gives "", so the Length checks below never see null.
            string argument = keyword.Command ?? "";
            float height;
            switch (id)
            {
                // Highlighted comment; a comment with an empty argument draws nothing.
                case ChordProKeyword.KEYWORD_COMMENT:
                    if (argument.Length > 0)
                    {
                        PlaceRows(BoxedRow(argument, true));
                    }
                    break;

                case ChordProKeyword.KEYWORD_COMMENT_ITALIC:
                    if (argument.Length > 0)
                    {
                        Paint italic = _cp.ItalicLyricsPaint ?? Settings.LyricsPaint;
                        PlaceRows(TextRow(argument, Colored(italic, _state.LyricsColor), _cp.ItalicLyricsPaint != null ? _cp.ItalicLyricsLineHeight : Settings.LyricsLineHeight, 0f));
                    }
                    break;

                case ChordProKeyword.KEYWORD_COMMENT_BOX:
                    if (argument.Length > 0)
                    {
                        PlaceRows(BoxedRow(argument, false));
                    }
                    break;

                // Clearing the list here means {chorus} always repeats the most recently started
                // chorus.
                case ChordProKeyword.KEYWORD_START_CHORUS:
                    _cp.InChorus = true;
                    _cp.ChorusDefined = true;
                    _cp.ChorusLines.Clear();
                    if (argument.Length > 0)
                    {
                        PlaceRows(TextRow(argument, _cp.PartHeaderPaint, _cp.PartHeaderLineHeight, 0f));
                    }
                    break;

                case ChordProKeyword.KEYWORD_END_CHORUS:
                    _cp.InChorus = false;
                    break;

                case ChordProKeyword.KEYWORD_CHORUS:
                    {
                        // The label, then the last chorus again (read afresh, so it is transposed
                        // like the first time).
                        string label = argument.Length > 0 ? argument : _cp.ChorusString;
                        // The label rows are placed before the replayed lines are processed,
                        // because the replayed lines only go back onto the queue here.
                        List<Row> rows = TextRow(label, _cp.BoldLyricsPaint, _cp.BoldLyricsLineHeight, 0f);
                        if (_cp.ChorusDefined && _cp.ChorusLines.Count > 0)
                        {
                            // CarryFront puts each item at the front of the queue, so pushing from
                            // last to first restores the order: for lines A, B, C the pushes go C,
                            // B, A and the queue reads A, B, C.
                            for (int i = _cp.ChorusLines.Count - 1; i >= 0; i--)
                            {
                                CarryFront(new PendingItem { Line = _cp.ChorusLines[i], Transpose = true, ChorusReplay = true });
                            }
                        }
                        PlaceRows(rows);
                    }
                    break;

                case ChordProKeyword.KEYWORD_TAB_START:
                    _cp.InTab = true;
                    if (argument.Length > 0)
                    {
                        PlaceRows(TextRow(argument, _cp.PartHeaderPaint, _cp.PartHeaderLineHeight, 0f));
                    }
                    break;

                case ChordProKeyword.KEYWORD_TAB_END:
                    _cp.InTab = false;
                    break;

                case ChordProKeyword.KEYWORD_START_PART:
                    if (argument.Length > 0)
                    {
                        PlaceRows(TextRow(argument, _cp.PartHeaderPaint, _cp.PartHeaderLineHeight, 0f));
                    }
                    break;

                case ChordProKeyword.KEYWORD_END_PART:
                    break;

                case ChordProKeyword.KEYWORD_START_ITALIC_LYRICS:
                    _state.Italic = true;
                    if (argument.Length > 0)
                    {
                        // Italic is already on at this point, so LyricPaint gives the italic paint
                        // when one exists; it serves only when no part header paint is set.
                        Paint label = LyricPaint(false, out height);
                        PlaceRows(TextRow(argument, _cp.PartHeaderPaint ?? label, _cp.PartHeaderPaint != null ? _cp.PartHeaderLineHeight : height, 0f));
                    }
                    break;

                case ChordProKeyword.KEYWORD_END_ITALIC_LYRICS:
                    _state.Italic = false;
                    break;

                case ChordProKeyword.KEYWORD_NEW_PAGE:
                    // The flag is set before EndColumn so that the column end is treated as a
                    // forced page break.
                    _forcedPageBreak = true;
                    EndColumn(true);
                    break;

                case ChordProKeyword.KEYWORD_COLUMN_BREAK:
                    EndColumn(false);
                    break;

                case ChordProKeyword.KEYWORD_META_FONTCOLOR:
                    // An unknown or empty colour gives null, which returns the text to its default
                    // colour.
                    _state.LyricsColor = ParseColor(argument);
                    break;

                case ChordProKeyword.KEYWORD_CHORD_COLOR:
                    _state.ChordColor = ParseColor(argument);
                    break;

                case ChordProKeyword.KEYWORD_TRANSPOSE:
                    if (_doc != null)
                    {
                        // Only lines laid out after this take the new offset; invalid text resets
                        // the offset to 0.
                        _doc.TransposeOffset = CommonUtils.SafeParseInt(argument, 0);
                    }
                    break;

                case ChordProKeyword.KEYWORD_TEXT_SIZE:
                    {
                        // Sizes that are zero, negative or not numbers are ignored.
                        int size = CommonUtils.SafeParseInt(argument, 0);
                        if (size > 0 && CpDocument != null)
                        {
                            _cp.CurrentLyricsFontSize = size;
                            ResizePaints();
                        }
                    }
                    break;

                case ChordProKeyword.KEYWORD_CHORUS_SIZE:
                    {
                        int size = CommonUtils.SafeParseInt(argument, 0);
                        if (size > 0 && CpDocument != null)
                        {
                            _cp.CurrentChorusFontSize = size;
                            ResizePaints();
                        }
                    }
                    break;

                case ChordProKeyword.KEYWORD_TAB_SIZE:
                    {
                        int size = CommonUtils.SafeParseInt(argument, 0);
                        if (size > 0 && CpDocument != null)
                        {
                            _cp.CurrentTabFontSize = size;
                            ResizePaints();
                        }
                    }
                    break;

                case ChordProKeyword.KEYWORD_CHORD_SIZE:
                    {
                        int size = CommonUtils.SafeParseInt(argument, 0);
                        // A fresh Paint replaces the old one in place of a change to it, so words
                        // already laid out keep their size. The font never goes below 4: size 2
                        // draws at 4, while CurrentChordsFontSize still records 2.
                        if (size > 0 && Settings.ChordsPaint != null)
                        {
                            _cp.CurrentChordsFontSize = size;
                            Paint chords = new Paint(Settings.ChordsPaint);
                            chords.FontSize = Math.Max(4, size);
                            Settings.ChordsPaint = chords;
                            // The line height is the height of "j" (a descender) plus the line
                            // spacing.
                            Settings.ChordsLineHeight = chords.MeasureHeight("j") + Settings.LineSpacing;
                        }
                    }
                    break;

                case ChordProKeyword.KEYWORD_TEXT_FONT:
                    if (CpDocument != null && argument.Length > 0)
                    {
                        // The argument is mapped to a family constant first; see
                        // FontFamilyFromName.
                        CpDocument.SetLyricsFontFamily(FontFamilyFromName(argument));
                    }
                    break;

                default:
                    // Metadata already read at load time, and directives this program does not
                    // draw.
                    break;
            }
        }

        /// <summary>
        /// Sizes changed by a directive: new paint objects first (words already laid out keep the
        /// old ones), then ChordProDocument.UpdatePaints sets the sizes and line heights.
        /// </summary>
        private void ResizePaints()
        {
            Settings.LyricsPaint = new Paint(Settings.LyricsPaint);
            _cp.FixedWidthPaint = new Paint(_cp.FixedWidthPaint);
            _cp.BoldLyricsPaint = new Paint(_cp.BoldLyricsPaint);
            _cp.PartHeaderPaint = new Paint(_cp.PartHeaderPaint);
            _cp.ItalicLyricsPaint = new Paint(_cp.ItalicLyricsPaint);
            _cp.ChorusPaint = new Paint(_cp.ChorusPaint);
            CpDocument.UpdatePaints();
        }

        /// <summary>
        /// A comment: highlighted (on the highlight colour), or in a box.
        /// </summary>
        private List<Row> BoxedRow(string text, bool highlight)
        {
            float height;
            Paint paint = LyricPaint(false, out height);
            // A highlight gets the full margin above and below, a box gets 0.7 of it. With a line
            // height of 20 and a margin of 10, a box has 7 above and below, a row height of 34 and
            // a baseline at 27.
            float margin = highlight ? HIGHLIGHT_MARGIN : COMMENT_BOX_MARGIN;
            float vertical = highlight ? margin : 0.7f * margin;
            float rowHeight = height + 2f * vertical;
            float y = rowHeight - vertical;
            TextWord section = new TextWord(text, 0f, y, paint);
            TextWord word = highlight
                ? (TextWord)new HighlightWord(new List<TextWord> { section }, 0f, y, paint, Settings.HighlightPaint, margin)
                : new CommentBox(new List<TextWord> { section }, 0f, y, paint, margin);
            // The row width comes from the decorated word, so it includes the box or highlight
            // margins.
            Row row = new Row { Height = rowHeight, Width = word.GetWidth() };
            row.Lines.Add(new MixedLine(new List<TextWord> { word }));
            return new List<Row> { row };
        }

        /// <summary>
        /// FONT_FAMILY_* for a {textfont} argument: a number, or a name (monospace/courier,
        /// serif/times, anything else sans serif).
        /// </summary>
        public static int FontFamilyFromName(string name)
        {
            int number;
            // A numeric argument is returned as it is, without checking it against the family
            // constants.
            if (int.TryParse(name.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out number))
            {
                return number;
            }
            string lower = name.ToLowerInvariant();
            // The checks run in this order on purpose: "mono" comes before "sans", so "DejaVu Sans
            // Mono" gives monospace, and "sans" comes before "serif", so "sans serif" gives sans
            // serif.
            if (lower.Contains("mono") || lower.Contains("courier") || lower.Contains("consola") || lower.Contains("fixed"))
            {
                return Paint.FONT_FAMILY_MONOSPACE;
            }
            if (lower.Contains("sans"))
            {
                return Paint.FONT_FAMILY_SANS_SERIF;
            }
            if (lower.Contains("serif") || lower.Contains("times") || lower.Contains("georgia"))
            {
                return Paint.FONT_FAMILY_SERIF;
            }
            return Paint.FONT_FAMILY_SANS_SERIF;
        }

        /// <summary>
        /// An ARGB colour for a colour directive: "#RGB", "#RRGGBB", "#AARRGGBB" or a common
        /// colour name; null (back to the default) for an empty or unknown value.
        /// </summary>
        public static int? ParseColor(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return null;
            }
            string text = value.Trim().ToLowerInvariant();
            if (text.StartsWith("#"))
            {
                string hex = text.Substring(1);
                if (hex.Length == 3)
                {
                    // Short form: each digit is doubled, so "#f80" becomes "ff8800".
                    hex = new string(new[] { hex[0], hex[0], hex[1], hex[1], hex[2], hex[2] });
                }
                uint parsed;
                if ((hex.Length == 6 || hex.Length == 8) && uint.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out parsed))
                {
                    // Six digits get an opaque alpha ("#ff0000" gives 0xFFFF0000); eight digits
                    // are used as given, alpha first. Other lengths, such as "#12345", give null.
                    return hex.Length == 6 ? unchecked((int)(0xFF000000u | parsed)) : unchecked((int)parsed);
                }
                return null;
            }
            // The text was lower-cased above, so "Red" and "RED" match here too.
            switch (text)
            {
                case "black": return Colors.Rgb(0, 0, 0);
                case "white": return Colors.Rgb(255, 255, 255);
                case "red": return Colors.Rgb(255, 0, 0);
                case "green": return Colors.Rgb(0, 128, 0);
                case "blue": return Colors.Rgb(0, 0, 255);
                case "yellow": return Colors.Rgb(255, 255, 0);
                case "magenta": return Colors.Rgb(255, 0, 255);
                case "cyan": return Colors.Rgb(0, 255, 255);
                case "orange": return Colors.Rgb(255, 165, 0);
                case "purple": return Colors.Rgb(128, 0, 128);
                case "brown": return Colors.Rgb(165, 42, 42);
                case "pink": return Colors.Rgb(255, 192, 203);
                case "grey":
                case "gray": return Colors.Rgb(128, 128, 128);
                default: return null;
            }
        }
    }
}
