/*
 * Reads a song text file into a buffer of lines, builds layout settings (paints, line heights,
 * margins) from the file's display settings, detects the document key, and splits the buffered
 * lines into TextPage objects. BuildDocument sets the file, creates settings and buffers lines
 * through ProcessLine, then calls RefreshDocument, which detects the key, resets the reading
 * state, initializes settings and calls GeneratePages. While pages are built with this document,
 * GetNextLine hands out text in a fixed priority: carried-over leftovers, then queued extra lines,
 * then buffered lines at _curLine. AutoSizeFont sizes the font from the widest line, then rebuilds
 * the layout until no page reports a line break.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;

using SelbeVel.Text;


#endregion

namespace SelbeVel
{
    public class TextDocument : TextLineProvider
    {
        #region Fields

        /// <summary>
        /// The song file being laid out. It is set to null whenever buffering fails, and
        /// RefreshDocument returns false while it is null, so a failed read disables refreshes
        /// until BuildDocument or AutoSizeFont sets it again.
        /// </summary>
        protected SongFile _file;
        /// <summary>
        /// Index into _textLines of the next buffered line GetNextLine returns; RefreshDocument
        /// resets it to 0 before each layout.
        /// </summary>
        protected int _curLine;
        protected DocumentSettings _settings;
        /// <summary>
        /// When false, ProcessLine drops lines starting with '#' and consumes Title: headers; Key:
        /// headers are parsed but still kept as lines.
        /// </summary>
        protected bool _isChordPro;
        /// <summary>
        /// Counts Build calls in GeneratePages and is passed as the page number to each new
        /// TextPage, including pages that the BreakPage overload creates.
        /// </summary>
        protected int _pageCount;
        /// <summary>
        /// Encoding code used by the most recent BufferFileLines call, in the numbering that
        /// GetEncoding maps.
        /// </summary>
        protected int _encoding;
        /// <summary>
        /// Filled by GeneratePages and by BreakPage, and cleared at the start of each layout in
        /// RefreshDocument.
        /// </summary>
        protected List<TextPage> _pages = new List<TextPage>();
        /// <summary>
        /// Queue of lines served by GetNextLine after leftovers and before buffered lines;
        /// EnqueueLine with addToEnd false and GoBackOneLine push to its front.
        /// </summary>
        protected List<string> _extraLines = new List<string>();

        #endregion

        #region Constructors

        public TextDocument()
        {
        }

        #endregion

        #region Overrides

        /// <summary>
        /// Selects how chord lines are scanned during key detection: when true, a ChordProPage is
        /// built from this document cast to ChordProDocument, and trimmed lines starting with '#'
        /// are skipped.
        /// </summary>
        public virtual bool IsChordPro
        {
            get { return false; }
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// Encoding code that was in effect the last time the file was buffered.
        /// </summary>
        public int Encoding => _encoding;

        #endregion

        #region Public Methods

        /// <summary>
        /// With build true this runs the full BuildDocument on a fixed 900 by 1200 page. With build
        /// false it only creates settings and paints from file.TextDisplaySettings, reads no file,
        /// does not set _file, and always returns true, so callers that need _file must set DocFile
        /// themselves, as CalculateMaxFontSize does.
        /// </summary>
        public static bool InitializeTextDocument(TextDocument doc, SongFile file, bool build)
        {
            int actualWidth = 900;
            int actualHeight = 1200;
            if (build)
            {
                return doc.BuildDocument(file, actualWidth, actualHeight);
            }

            doc.CreateSettings();
            doc._settings.Encoding = file.TextDisplaySettings.Encoding;
            doc.InitializeSettings(actualWidth, actualHeight, file.TextDisplaySettings);
            return true;
        }

        /// <summary>
        /// A page index outside 0 to NumPages - 1 draws nothing and raises no error.
        /// </summary>
        public void Render(Canvas canvas, int page)
        {
            if (page < _pages.Count && page >= 0)
            {
                _pages[page].Render(canvas);
            }
        }

        /// <summary>
        /// A zero width or height returns false before any state changes; other sizes, including
        /// negative ones, are accepted.
        /// </summary>
        public bool BuildDocument(SongFile file, int pageWidth, int pageHeight)
        {
            if ((pageWidth == 0) || (pageHeight == 0))
            {
                return false;
            }

            _file = file;

            // Settings must exist before buffering, because BufferFileLines reads
            // _settings.Encoding and passes it to GetEncoding. When file.TextDisplaySettings is
            // null, the new settings keep the encoding they were constructed with.
            CreateSettings();

            if (file.TextDisplaySettings != null)
            {
                _settings.Encoding = file.TextDisplaySettings.Encoding;
            }

            // On a read failure _file is cleared, so a later RefreshDocument returns false instead
            // of laying out a partial buffer.
            if (!BufferFileLines(file.Path))
            {
                _file = null;
                return false;
            }

            return RefreshDocument(pageWidth, pageHeight);
        }

        /// <summary>
        /// Buffered file lines in file order. Empty lines are kept as "", trailing whitespace is
        /// trimmed, and header lines consumed by ProcessLine are absent.
        /// </summary>
        protected List<string> _textLines = new List<string>();
        /// <summary>
        /// Virtual, so a derived document can create its own settings object; every other method
        /// reaches the settings only through _settings.
        /// </summary>
        protected virtual void CreateSettings()
        {
            _settings = new DocumentSettings();
        }

        /// <summary>
        /// Rebuilds all paints and line heights from displaySettings on every call, so size changes
        /// made by AutoSizeFont take effect on the next RefreshDocument.
        /// </summary>
        protected virtual void InitializeSettings(int pageWidth, int pageHeight, TextDisplaySettings displaySettings)
        {
            _settings.PageWidth = pageWidth;
            _settings.PageHeight = pageHeight;
            _settings.DisplaySettings = displaySettings;
            _settings.ColumnMargin = TextConfig.ColumnMargin;

            // Reset to -1 on every call so that widths from a previous layout do not carry over.
            _settings.SpaceWidth = -1;
            _settings.ThinSpaceWidth = -1;
            _settings.DashWidth = -1;
            _settings.BoxLineWidth = -1;

            _settings.TitlePaint = CreatePaint(displaySettings.TitleSize, displaySettings.FontFamily, 0, Colors.BLACK);
            _settings.MetaPaint = CreatePaint(displaySettings.MetaSize, displaySettings.FontFamily, 0, Colors.BLACK);
            _settings.LyricsPaint = CreatePaint(displaySettings.LyricsSize, displaySettings.FontFamily, 0, Colors.BLACK);
            // SavedPaint and SavedLineHeight start out equal to the lyrics values.
            _settings.SavedPaint = _settings.LyricsPaint;

            _settings.ChordsPaint = CreatePaint(displaySettings.ChordsSize, displaySettings.FontFamily, displaySettings.ChordStyle, displaySettings.ChordColor);

            // A highlight paint is made only for a colour other than white or transparent; its
            // alpha of 125 out of 255 gives a roughly half-transparent fill. Otherwise
            // ChordHighlight is null, and users of it must allow for that.
            if (displaySettings.ChordHighlight != Colors.WHITE && displaySettings.ChordHighlight != Colors.TRANSPARENT)
            {
                _settings.ChordHighlight = new Paint();
                _settings.ChordHighlight.Color = displaySettings.ChordHighlight;
                _settings.ChordHighlight.Alpha = 125;
                _settings.ChordHighlight.Style = Paint.PaintStyle.Fill;
                _settings.ChordHighlight.UpdateBrush();
            }
            else
            {
                _settings.ChordHighlight = null;
            }

            // Every line height starts from the measured height of one 'j' in that paint. The
            // title gets a quarter extra, so a measured height of 20 becomes 25 before spacing is
            // added below.
            _settings.TitleLineHeight = GetCharacterHeight(_settings.TitlePaint) * 1.25f;
            _settings.MetaLineHeight = GetCharacterHeight(_settings.MetaPaint);
            _settings.LyricsLineHeight = GetCharacterHeight(_settings.LyricsPaint);
            _settings.ChordsLineHeight = GetCharacterHeight(_settings.ChordsPaint);
            _settings.SavedLineHeight = _settings.LyricsLineHeight;

            // Spacing scales by 5, so a LineSpacing of 1 adds 5 to each line height below; a
            // lyrics height of 20 then becomes 25.
            _settings.LineSpacing = 5f * displaySettings.LineSpacing;

            _settings.LeftMargin = TextConfig.LeftMargin;
            _settings.TopMargin = TextConfig.TopMargin;
            _settings.RightMargin = TextConfig.RightMargin;
            _settings.BottomMargin = TextConfig.BottomMargin;
            _settings.ColumnMargin = TextConfig.ColumnMargin;

            _settings.TitleLineHeight += _settings.LineSpacing;
            _settings.MetaLineHeight += _settings.LineSpacing;
            _settings.LyricsLineHeight += _settings.LineSpacing;
            _settings.ChordsLineHeight += _settings.LineSpacing;
        }

        /// <summary>
        /// Returns false without changes when there is no file or either page size is zero. Lines
        /// are buffered again only when the encoding changed, or when a chord locale that is not
        /// overridden no longer matches TextConfig, because ProcessLine parses Key: headers with
        /// those locales. When _settings is null it is only created and the file is not reread.
        /// </summary>
        public bool RefreshDocument(int pageWidth, int pageHeight)
        {
            if (_file is null || pageWidth == 0 || pageHeight == 0)
            {
                return false;
            }

            if (_file.TextDisplaySettings == null)
            {
                _file.TextDisplaySettings = new TextDisplaySettings(-1);
            }

            if (_settings == null)
            {
                CreateSettings();
            }
            else if (_settings.Encoding != _file.TextDisplaySettings.Encoding)
            {
                _settings.Encoding = _file.TextDisplaySettings.Encoding;

                // A failed re-read clears _file so every later refresh fails fast.
                if (!BufferFileLines(_file.Path))
                {
                    _file = null;
                    return false;
                }
            }
            else if ((!_settings.SourceLocaleOverriden && _settings.SourceLocale != TextConfig.SourceChordLocale) ||
                     (!_settings.DisplayLocaleOverriden && _settings.DisplayLocale != TextConfig.DisplayChordLocale))
            {
                if (!_settings.SourceLocaleOverriden)
                {
                    _settings.SourceLocale = TextConfig.SourceChordLocale;
                }
                if (!_settings.DisplayLocaleOverriden)
                {
                    _settings.DisplayLocale = TextConfig.DisplayChordLocale;
                }
                if (!BufferFileLines(_file.Path))
                {
                    _file = null;
                    return false;
                }
            }

            // Key detection runs only while FoundKey is false. First and Last modes take a single
            // chord from GetFirstChord or GetLastChord. Any other mode collects every chord with a
            // root and passes them to Key.FindKey. A minor result is replaced by the root and
            // minor flag of its major equivalent.
            _settings.DisplaySettings = _file.TextDisplaySettings;

            if (!_settings.FoundKey)
            {
                if (TextConfig.KeyDetection == TextConfig.KeyDetectionValues.First ||
                    TextConfig.KeyDetection == TextConfig.KeyDetectionValues.Last)
                {
                    Chord chord = (TextConfig.KeyDetection == TextConfig.KeyDetectionValues.First) ? GetFirstChord() : GetLastChord();

                    if (chord != null)
                    {
                        _settings.DisplaySettings.DocKey = new SelbeVel.Text.Key(chord);
                        _settings.DisplaySettings.ImportKeyToAdd = new SelbeVel.Text.Key(_settings.DisplaySettings.DocKey);
                        // When the key built from the chord has a KeyValue of -1, both DocKey and
                        // ImportKeyToAdd fall back to new Key(0, false), exactly as they do when
                        // no chord is found.
                        if (_settings.DisplaySettings.DocKey.KeyValue != -1)
                        {
                            Chord major = chord.GetMajorEquivalent();
                            if (major != null)
                            {
                                _settings.DisplaySettings.DocKey.KeyValue = major.RootNote;
                                _settings.DisplaySettings.DocKey.IsMinor = major.IsMinor;
                            }
                        }
                        else
                        {
                            _settings.DisplaySettings.DocKey = new SelbeVel.Text.Key(0, false);
                            _settings.DisplaySettings.ImportKeyToAdd = _settings.DisplaySettings.DocKey;
                        }
                    }
                    else
                    {
                        _settings.DisplaySettings.DocKey = new SelbeVel.Text.Key(0, false);
                        _settings.DisplaySettings.ImportKeyToAdd = _settings.DisplaySettings.DocKey;
                    }
                }
                else
                {
                    List<Chord> chords = new List<Chord>();

                    // A throwaway page, never added to _pages, used only to parse chord lines by
                    // the same rules that page building uses.
                    TextPage junkPage = (IsChordPro) ? new ChordProPage(this as ChordProDocument, 0) : new TextPage(this, 0);
                    junkPage.Settings = _settings;
                    foreach (string line in _textLines)
                    {
                        string trimmedLine = line.Trim();
                        // Blank lines are skipped, and in ChordPro mode so are lines starting with
                        // '#'.
                        if (trimmedLine.Length == 0 || (IsChordPro && trimmedLine.StartsWith("#")))
                        {
                            continue;
                        }
                        // Adjacent bracketed chords are split into separate words by inserting a
                        // space, so "[G][C]" becomes "[G] [C]".
                        List<string> words = new List<string>(TextPage._wordRegex.Split(trimmedLine.Replace("][", "] [")));
                        List<Chord> chordLineChords = new List<Chord>();
                        junkPage.PopulateChordLine(words, chordLineChords);
                        foreach (Chord chord in chordLineChords)
                        {
                            // Chords without a root note (RootNote -1) or marked BaseChordOnly do
                            // not vote on the key.
                            if (chord.RootNote != -1 && !chord.BaseChordOnly)
                            {
                                chords.Add(chord);
                            }
                        }
                    }

                    _settings.DisplaySettings.DocKey = SelbeVel.Text.Key.FindKey(chords);
                    _settings.DisplaySettings.ImportKeyToAdd = new SelbeVel.Text.Key(_settings.DisplaySettings.DocKey);
                    // A minor key is rebuilt as a minor Chord only to ask for its major
                    // equivalent; the chord's text comes from the key's ToString.
                    if (_settings.DisplaySettings.DocKey != null && _settings.DisplaySettings.DocKey.IsMinor)
                    {
                        Chord c = new Chord((sbyte)_settings.DisplaySettings.DocKey.KeyValue, Chord.Extension.Minor, _settings.DisplaySettings.DocKey.ToString(), string.Empty, false, _settings.SourceLocale, _settings.DisplayLocale);
                        Chord major = c.GetMajorEquivalent();
                        if (major != null)
                        {
                            _settings.DisplaySettings.DocKey.KeyValue = major.RootNote;
                            _settings.DisplaySettings.DocKey.IsMinor = major.IsMinor;
                        }
                    }
                }

                // The transpose key is regenerated only after a fresh key detection.
                _settings.DisplaySettings.GenerateTransposeKey();
            }

            
            // Reading state is reset so GetNextLine starts again from the first buffered line with
            // no leftovers. _extraLines is not cleared here, so lines queued earlier are still
            // served first.
            try
            {
                _pages.Clear();
                TransposeOffset = 0;
                _leftOver = null;
                _leftOverLyrics = null;
                _curLine = 0;

                TextDisplaySettings displaySettings = _file.TextDisplaySettings;
                // Settings are initialized after key detection and immediately before paging, so
                // the paints reflect the current font sizes.
                InitializeSettings(pageWidth, pageHeight, displaySettings);

                GeneratePages();
            }
            catch (OutOfMemoryException)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// An empty buffer still yields exactly one built page. Otherwise the loop runs while any
        /// source of text remains: buffered lines, queued lines or either leftover. A page that
        /// needs a break is split, and building continues into the last page in _pages. A page that
        /// needs no break ends, and the next pass starts a new one. With right-to-left display,
        /// every line is finally shifted by its own RtlOffset.
        /// </summary>
        protected virtual void GeneratePages()
        {
            int numLines = _textLines.Count;
            _pageCount = 0;

            TextPage nextPage = null;
            if (_settings == null) { return; }

            if (numLines == 0)
            {
                nextPage = new TextPage(this, _pageCount);
                _pages.Add(nextPage);
                nextPage.Build(this, _settings);
                _pageCount++;
                return;
            }
            while (_curLine < numLines || _extraLines.Count > 0 || _leftOver != null || _leftOverLyrics != null)
            {
                if (nextPage == null)
                {
                    nextPage = new TextPage(this, _pageCount);
                    _pages.Add(nextPage);
                }
                _leftOver = nextPage.Build(this, _settings);
                // Leftover lyrics are read only when Build returned leftover text; otherwise they
                // are cleared, so a stale value never survives a clean page.
                _leftOverLyrics = (_leftOver != null) ? nextPage.GetLeftOverLyrics() : null;
                _pageCount++;
                if (nextPage.NeedsPageBreak())
                {
                    nextPage.BreakPage(this);
                    nextPage = _pages[_pages.Count - 1]; // last one, which may not be what we just created
                    // Once the buffer and the queue are both empty, the last page's column lines
                    // are copied into its Lines so they are included in its content.
                    if (_curLine >= numLines && _extraLines.Count == 0)
                    {
                        nextPage.Lines.AddRange(nextPage.ColumnLines);
                    }
                }
                else
                {
                    nextPage = null;
                }
            }
            if (_settings.DisplaySettings.Rtl)
            {
                foreach (TextPage page in _pages)
                {
                    foreach (MixedLine line in page.Lines)
                    {
                        line.OffsetLine(line.RtlOffset, 0);
                    }
                }
            }
        }

        /// <summary>
        /// The size is truncated to an integer before clamping, so 14.7 becomes 14, and any size
        /// below 1 becomes 0 and is then raised to 0.01, which keeps the font size above zero.
        /// </summary>
        public Paint CreatePaint(float textSize, int fontFamily, int fontStyle, int color)
        {
            Paint paint = new Paint();
            paint.FontSize = (int)textSize;
            if (paint.FontSize < 0.01)
            {
                paint.FontSize = 0.01f;
            }
            paint.SetFont(fontFamily, fontStyle);
            paint.Color = color;
            paint.Style = Paint.PaintStyle.FillAndStroke;
            return paint;
        }

        /// <summary>
        /// The height of a single 'j' is the base height for every line type in InitializeSettings.
        /// </summary>
        public float GetCharacterHeight(Paint paint)
        {
            return paint.MeasureHeight("j"); // returns height of letter 'j'
        }

        #endregion

        #region Protected Methods

        /// <summary>
        /// Clears the buffer and the settings' accumulated data, then reads the file with the
        /// encoding from _settings. Empty lines go straight into the buffer as "", and non-empty
        /// lines go through ProcessLine, which may drop them. Any exception, including a missing
        /// file, returns false and leaves whatever lines were read before the failure.
        /// </summary>
        protected bool BufferFileLines(string path)
        {
            _textLines.Clear();
            if (_settings != null)
            {
                _settings.Clear();
            }
            _encoding = _settings.Encoding;
            try
            {
                using (StreamReader stream = new StreamReader(path, GetEncoding(_settings.Encoding)))
                {
                    string line = stream.ReadLine();
                    while (line != null)
                    {
                        if (line.Length > 0)
                        {
                            ProcessLine(line);
                        }
                        else
                        {
                            _textLines.Add("");
                        }
                        line = stream.ReadLine();
                    }
                    return true;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Codes outside 0 to 7, including negative ones, fall back to UTF-8. For example, code 5
        /// resolves to code page 1251.
        /// </summary>
        public static System.Text.Encoding GetEncoding(int encoding)
        {
            // Code pages 1251, 1252 and 1256 come from the code-pages provider on .NET.
            System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
            switch (encoding)
            {
                case 0:
                    return System.Text.Encoding.UTF8;
                case 1:
                    return System.Text.Encoding.ASCII;
                case 2:
                    return System.Text.Encoding.GetEncoding(28591); // Latin 1
                case 3:
                    return System.Text.Encoding.GetEncoding(1201); // UTF-16BE
                case 4:
                    return System.Text.Encoding.GetEncoding(1200); // UTF-16LE
                case 5:
                    return System.Text.Encoding.GetEncoding(1251); // Cyrillic
                case 6:
                    return System.Text.Encoding.GetEncoding(1252);
                case 7:
                    return System.Text.Encoding.GetEncoding(1256);
                default:
                    // Default file type
                    return System.Text.Encoding.UTF8;
            }
        }

        /// <summary>
        /// Treats a file as right-to-left when at least a quarter of its lines contain a character
        /// from the Hebrew or Arabic blocks (U+0590 to U+06FF). Empty lines count toward the total.
        /// A line that starts with such a character counts without a further scan. An empty file returns
        /// true, since 0 &gt;= 0, and a read error returns false.
        /// </summary>
        public static bool IsRtlFile(string path, int encoding)
        {
            try
            {
                using (StreamReader stream = new StreamReader(path, GetEncoding(encoding)))
                {
                    int totalLines = 0;
                    int rtlLines = 0;
                    string line = stream.ReadLine();
                    while (line != null)
                    {
                        int len = line.Length;
                        if (len > 0)
                        {
                            char c = line[0];
                            if (c >= '\u0590' && c <= '\u06FF')
                            {
                                rtlLines++;
                            }
                            else
                            {
                                for (int i = 0; i < len; i++)
                                {
                                    c = line[i];
                                    if (c >= '\u0590' && c <= '\u06FF')
                                    {
                                        rtlLines++;
                                        break;
                                    }
                                }
                            }
                        }
                        totalLines++;
                        line = stream.ReadLine();
                    }
                    // At least one line in four must qualify; for example, 2 right-to-left lines
                    // out of 8 gives 2 >= 2.0, which is true.
                    return ((rtlLines >= 0.25 * totalLines) ? true : false);
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Header tags count only at the very start of the line (index 0). For "Artist: Name " the
        /// text after the 7-character tag is trimmed to "Name" and stored in Artists, and the line
        /// is not buffered. In ChordPro mode only Artist: is consumed, and every other line is
        /// buffered.
        /// </summary>
        protected virtual void ProcessLine(string line)
        {
            if (!_isChordPro && line.Trim().StartsWith("#"))
            {
                return;
            }
            int i = line.IndexOf("Artist:");
            if (i == 0)
            {
                _settings.Artists.Add(line.Substring(i + 7).Trim());
                return;
            }

            if (!_isChordPro)
            {
                i = line.IndexOf("Title:");
                if (i == 0)
                {
                    _settings.Titles.Add(line.Substring(i + 6).Trim());
                    return;
                }

                // A Key: line sets DocKey on the file's display settings and regenerates its
                // transpose key, and then it is still buffered like an ordinary line.
                i = line.IndexOf("Key:");
                if (i == 0)
                {
                    Chord chord = Chord.ParseChord(line.Substring(i + 4).Trim(), true, _settings.SourceLocale, _settings.DisplayLocale);
                    if (chord != null && _file.TextDisplaySettings != null)
                    {
                        _file.TextDisplaySettings.DocKey = new SelbeVel.Text.Key(chord);
                        _file.TextDisplaySettings.GenerateTransposeKey();
                    }
                }
                // TrimEnd with an empty array trims trailing whitespace only, so leading
                // indentation survives.
                _textLines.Add(line.TrimEnd(Array.Empty<char>()));
            }
            else
            {
                _textLines.Add(line.TrimEnd(Array.Empty<char>()));
            }
        }

        // Leftover line taking precedence: Breaking line in the middle, rather than at the end
        // LeftOver from breaking a page
        protected string _leftOver;
        // Leftover (non-chord) lyrics being carried to the next page
        protected string _leftOverLyrics;

        // Return a line (either leftover, extra, or buffered)
        public string GetNextLine()
        {
            // Text is served in priority order: the leftover from a page break, then leftover
            // lyrics, then queued extra lines, then buffered lines. Only a buffered line leaves
            // the transpose flag true, so carried-over or queued text reports false through
            // TransposeNextLine. Returns null once every source is empty.
            _transposeNextLine = true;
            if (_leftOver != null)
            {
                string temp = _leftOver;
                _leftOver = null;
                _transposeNextLine = false;
                return temp;
            }
            if (_leftOverLyrics != null)
            {
                string temp = _leftOverLyrics;
                _leftOverLyrics = null;
                _transposeNextLine = false;
                return temp;
            }
            if (_extraLines.Count > 0)
            {
                _transposeNextLine = false;
                string line = _extraLines[0];
                _extraLines.RemoveAt(0);
                return line;
            }
            if (_curLine < _textLines.Count && _textLines.Count > 0)
            {
                string line = _textLines[_curLine];
                _curLine++;
                return line;
            }
            return null;
        }

        // Enqueue one line
        public void EnqueueLine(string line, bool addToEnd)
        {
            // With addToEnd false the line becomes the next one served after any leftovers; with
            // true it waits behind the lines already queued.
            if (addToEnd)
            {
                _extraLines.Add(line);
            }
            else
            {
                _extraLines.Insert(0, line);
            }
        }

        // Enqueue many lines
        public void EnqueueLines(List<string> lines)
        {
            // Lines are appended in list order behind anything already queued.
            _extraLines.AddRange(lines);
        }

        // Used in getting bracket lines
        public void GoBackOneLine(string line)
        {
            // Same effect as EnqueueLine(line, false): the line comes back from the next
            // GetNextLine unless a leftover is pending.
            _extraLines.Insert(0, line);
        }

        // Break the page
        public virtual void BreakPage(List<MixedLine> lines, float longestLineWidth, float height)
        {
            // Creates a page numbered with the current _pageCount and appends it to _pages, where
            // GeneratePages picks it up as the last page. Lines are shifted right by the left
            // margin only when multiple columns are used and the text is left to right. The same
            // list object serves as the page's first column and as its ColumnLines.
            TextPage page = new TextPage(this, _pageCount);
            if (TextConfig.UseMultipleColumns && !_settings.DisplaySettings.Rtl)
            {
                foreach (MixedLine line in lines)
                {
                    line.OffsetLine(_settings.LeftMargin, 0);
                }
            }
            page.Columns.Add(lines);
            page.ColumnLines = lines;
            page.LongestLineWidth = longestLineWidth;
            page.YOffset = height;
            page.Settings = _settings;
            _pages.Add(page);
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// Reset to 0 at the start of every layout in RefreshDocument.
        /// </summary>
        public int TransposeOffset { get; set; }

        protected bool _transposeNextLine;
        /// <summary>
        /// Reads and resets the flag: a false result applies to one call only. After GetNextLine
        /// returns a leftover, the first call gives false and the next gives true.
        /// </summary>
        public bool TransposeNextLine()
        {
            bool temp = _transposeNextLine;
            _transposeNextLine = true;
            return temp;
        }

        public void SetTransposeNextLine(bool transpose)
        {
            _transposeNextLine = transpose;
        }

        /// <summary>
        /// Counts the pages actually in _pages, which can differ from _pageCount because page
        /// breaks add pages.
        /// </summary>
        public int NumPages => _pages.Count;

        // Return an iterator for getting the pages in order
        public List<TextPage> Pages => _pages;

        #endregion

        #region Public Methods
        /// <summary>
        /// Scans buffered lines in order and returns the first chord that has a root note and is
        /// not BaseChordOnly. When the page parser rejects a line as a chord line, each '['...']'
        /// pair in the raw line is parsed instead. Returns null when no line yields such a chord.
        /// </summary>
        public Chord GetFirstChord()
        {
            TextPage junkPage = (IsChordPro) ? new ChordProPage(this as ChordProDocument, 0) : new TextPage(this, 0);
            junkPage.Settings = _settings;
            foreach (string line in _textLines)
            {
                string trimmedLine = line.Trim();
                if (trimmedLine.Length == 0 || (IsChordPro && trimmedLine.StartsWith("#")))
                {
                    continue;
                }
                List<string> words = new List<string>(TextPage._wordRegex.Split(trimmedLine.Replace("][", "] [")));
                List<Chord> chordLineChords = new List<Chord>();
                if (junkPage.PopulateChordLine(words, chordLineChords))
                {
                    foreach (Chord chord in chordLineChords)
                    {
                        if (chord.RootNote != -1 && !chord.BaseChordOnly)
                        {
                            return chord;
                        }
                    }
                }
                else
                {
                    int left = line.IndexOf('[');
                    while (left >= 0)
                    {
                        int right = line.IndexOf(']', left + 1);
                        if (right < 0)
                        {
                            break;
                        }
                        Chord chord = Chord.ParseChord(CommonUtils.SubstringEx(line, left + 1, right), true, _settings.SourceLocale, _settings.DisplayLocale);
                        if (chord != null && chord.RootNote != -1 && !chord.BaseChordOnly)
                        {
                            return chord;
                        }
                        // The next search begins after the closing bracket, so for "[G]a[C]" the
                        // pairs at 0..2 and 4..6 are tried in that order.
                        left = line.IndexOf('[', right + 1);
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Mirrors GetFirstChord from the end: lines are scanned in reverse, the chords of a chord
        /// line from last to first, and bracket pairs in other lines from the last ']' backwards.
        /// Any exception ends the search with a null result.
        /// </summary>
        public Chord GetLastChord()
        {
            try
            {
                TextPage junkPage = (IsChordPro ? new ChordProPage(this as ChordProDocument, 0) : new TextPage(this, 0));
                junkPage.Settings = _settings;

                List<String> reversedLines = new List<String>(this._textLines);
                reversedLines.Reverse();
                foreach (string line in reversedLines)
                {
                    string trimmedLine = line.Trim();
                    if (trimmedLine.Length == 0 || (IsChordPro && trimmedLine.StartsWith("#")))
                    {
                        continue;
                    }
                    List<string> words = new List<string>(TextPage._wordRegex.Split(trimmedLine.Replace("][", "] [")));
                    List<Chord> chordLineChords = new List<Chord>();
                    if (junkPage.PopulateChordLine(words, chordLineChords))
                    {
                        for (int word = chordLineChords.Count - 1; word >= 0; --word)
                        {
                            if (chordLineChords[word].RootNote != -1 && !chordLineChords[word].BaseChordOnly)
                            {
                                return chordLineChords[word];
                            }
                        }
                    }
                    else
                    {

                        // For "[G]x[C]", right is 6 and left is 4 for C; then right becomes 2 and
                        // left 0 for G, and the search of the line ends after that.
                        int right = line.LastIndexOf(']');
                        while (right >= 0)
                        {
                            int left = line.LastIndexOf('[', right - 1);
                            if (left < 0)
                            {
                                break;
                            }

                            Chord chord = Chord.ParseChord(CommonUtils.SubstringEx(line, left + 1, right), true, _settings.SourceLocale, _settings.DisplayLocale);
                            if (chord != null && chord.RootNote != -1 && !chord.BaseChordOnly)
                            {
                                return chord;
                            }
                            // If left is 0, nothing remains to the left, so the search of this
                            // line ends.
                            right = (left > 0) ? line.LastIndexOf(']', left - 1) : -1;
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            return null;
        }

        /// <summary>
        /// Setting this only stores the file; nothing is read until BuildDocument or AutoSizeFont.
        /// </summary>
        public SongFile DocFile
        {
            get => _file;
            set => _file = value;
        }

        public DocumentSettings Settings
        {
            get => _settings;
            set => _settings = value;
        }

        /// <summary>
        /// Uses a ChordProDocument for ChordPro files and the fixed 900 by 1200 page from
        /// InitializeTextDocument. The resulting sizes are written into file.TextDisplaySettings by
        /// AutoSizeFont.
        /// </summary>
        public static void CalculateMaxFontSize(SongFile file)
        {
            TextDocument doc = (file.IsChordPro) ? new ChordProDocument() : new TextDocument();
            doc.DocFile = file;
            if (!InitializeTextDocument(doc, file, false))
            {
                return;
            }

            doc.AutoSizeFont(file);
        }

        /// <summary>
        /// Same as the other overload but with the caller's page size; file.TextDisplaySettings
        /// must not be null because its encoding is read directly.
        /// </summary>
        public static void CalculateMaxFontSize(SongFile file, int pageWidth, int pageHeight
        )
        {
            TextDocument doc = (file.IsChordPro) ? new ChordProDocument() : new TextDocument();
            doc.DocFile = file;

            doc.CreateSettings();
            doc.Settings.Encoding = file.TextDisplaySettings.Encoding;
            doc.InitializeSettings(pageWidth, pageHeight, file.TextDisplaySettings);

            doc.AutoSizeFont(file);
        }

        /// <summary>
        /// The widest rendering of one source line: the text that was measured, its width, and the
        /// paint it was measured with.
        /// </summary>
        protected class LineInfo
        {
            public string Line { get; set; }
            public float Width { get; set; }
            public Paint Paint { get; set; }
        }

        /// <summary>
        /// Strips each bracketed chord that parses from the lyrics and builds a chord row padded
        /// with spaces so each chord sits above its lyric position. When a chord would start within
        /// 9 units of the previous chord's end, the lyrics are pushed right. Brackets that do not
        /// parse stay in the lyrics, and an unmatched '[' stops the scan. Returns whichever of the
        /// lyric row and the chord row is wider.
        /// </summary>
        protected LineInfo GetMaxLineWidth(string line)
        {
            int i = 0;

            int iLen = line.Length;

            //Load the chordLine with necessary spaces

            StringBuilder chordLine = new StringBuilder(line.Length);

            /*****************/
            /* GET MAX WIDTH */
            /*****************/
            StringBuilder sb = new StringBuilder(line);
            float chordWidth = 0.0f;
            float lastChordEndsOn = 0.0f;

            float CHORD_SPACEING = 9.0f; //min spacing between adjacent chords
            float spaceWidth = _settings.LyricsPaint.MeasureWidth(" ");
            float chordSpaceWidth = _settings.ChordsPaint.MeasureWidth(" ");

            float thinSpaceWidth = _settings.LyricsPaint.MeasureWidth("\u2009");
            float dashWidth = _settings.LyricsPaint.MeasureWidth("-");
            float boxLineWidth = _settings.LyricsPaint.MeasureWidth("\u2500");

            while (i < iLen)
            {
                if (sb[i] == '[')
                {
                    int rightIndex = TextUtils.IndexOf(']', i + 1, sb);
                    if (rightIndex < 0)
                    {
                        break;
                    }

                    Chord chord = Chord.ParseChord(CommonUtils.Substring(sb, i + 1, rightIndex), true, _settings.SourceLocale, _settings.DisplayLocale);
                    if (chord == null)
                    {
                        ++i; // through the line
                        continue;
                    }

                    // A parsed chord is removed even when chords are hidden, so the lyric width
                    // never includes chord text.
                    CommonUtils.Delete(sb, i, rightIndex + 1); // Remove from lyrics

                    if (_settings.DisplaySettings.ShowChords)
                    {
                        // The chord's position is the measured width of the lyrics before it. For
                        // example, if the previous chord ends at 40 and this one falls at 45, then
                        // 45 <= 40 + 9, so the lyrics are pushed by 4.
                        float chordPos = _settings.LyricsPaint.MeasureWidth(CommonUtils.Substring(sb, 0, i));
                        if (chordWidth > 0.0f && chordPos <= lastChordEndsOn + CHORD_SPACEING)
                        {
                            float offset = lastChordEndsOn + CHORD_SPACEING - chordPos;
                            // The length passed is the line length after the bracket was removed:
                            // with iLen 12 and a 4-character "[Am]" deleted, it is 8.
                            offset = TextPage.OffsetLyrics(sb, i, iLen - (rightIndex + 1 - i), offset, spaceWidth, thinSpaceWidth,
                                dashWidth, boxLineWidth);
                            chordPos += offset;
                        }

                        // Transpose chords
                        if (_settings.DisplaySettings.EnableTranspose || _settings.DisplaySettings.EnableCapo)
                        {
                            // Chords are transformed before measuring, so the width reflects the
                            // displayed name. A TransposeKey of -1 falls back to the document key.
                            chord.Transform(0,
                                _settings.DisplaySettings.EnableTranspose ? _settings.DisplaySettings.TransposeSteps : 0,
                                _settings.DisplaySettings.EnableCapo ? _settings.DisplaySettings.Capo : 0,
                                _settings.DisplaySettings.TransposeKey == -1
                                    ? _settings.DisplaySettings.DocKey.KeyValue
                                    : _settings.DisplaySettings.TransposeKey, _settings.DisplaySettings.DocKey.IsMinor,
                                _settings.DisplaySettings.UseSharps);
                        }

                        // The gap is converted to chord-paint spaces and rounded: a gap of 23 with
                        // 5-unit spaces gives 4.6 + 0.5, which becomes 5 spaces.
                        int numChordSpaces = (int)((chordPos - lastChordEndsOn) / chordSpaceWidth + 0.5f);
                        chordWidth = _settings.ChordsPaint.MeasureWidth(chord.FullText);
                        lastChordEndsOn = chordPos + chordWidth;

                        for (int s = 0; s < numChordSpaces; s++)
                        {
                            chordLine.Append(" ");
                        }
                        chordLine.Append(chord.FullText);
                    }
                    // i is not advanced, because after the deletion the character at i is the one
                    // that followed the bracket.
                    iLen = sb.Length;
                }
                else
                {
                    ++i; // through the line
                }
            }

            /****************/
            /* WIDTH IS SET */
            /****************/
            float lyricsLength = 0.0f, chordLength = 0.0f;
            string lyricLine = sb.ToString();
            string chrdLine = chordLine.ToString();
            // A hidden row measures as 0, so only visible content competes.
            if (_settings.DisplaySettings.ShowLyrics)
            {
                lyricsLength = _settings.LyricsPaint.MeasureWidth(lyricLine);
            }

            if (_settings.DisplaySettings.ShowChords)
            {
                chordLength = _settings.ChordsPaint.MeasureWidth(chrdLine);
            }

            LineInfo info = new LineInfo();
            // A tie goes to the lyric row and the lyrics paint.
            if (chordLength > lyricsLength)
            {
                info.Line = chrdLine;
                info.Width = chordLength;
                info.Paint = _settings.ChordsPaint;
            }
            else
            {
                info.Line = lyricLine;
                info.Width = lyricsLength;
                info.Paint = _settings.LyricsPaint;
            }

            return info;
        }

        /// <summary>
        /// Buffers the file itself, which needs _settings to exist already. It then finds the
        /// widest candidate among the title, the joined artists and each line's LineInfo, and steps
        /// LyricsSize by 1 until that text just fits the usable page width. Finally it rebuilds the
        /// layout, shrinking by 1 while any page reports a line break. All sizes are written into
        /// file.TextDisplaySettings.
        /// </summary>
        public virtual void AutoSizeFont(SongFile file)
        {
            _file = file;
            if (!BufferFileLines(file.Path))
            {
                _file = null;
                return;
            }

            // Use 'LyricsPaint' for performance reasons
            Paint paint = new Paint(_settings.LyricsPaint);
            string maxLine = null;
            float maxWidth = 0.0f;
            float width = 0.0f;

            // Title and Artist
            if (_settings.DisplaySettings.ShowTitle && _settings.Titles.Count > 0)
            {
                string title = _settings.Titles[0];
                if (!string.IsNullOrEmpty(title))
                {
                    maxWidth = _settings.TitlePaint.MeasureWidth(title);
                    maxLine = title;
                }
            }
            if (_settings.DisplaySettings.ShowMeta && _settings.Artists.Count > 0)
            {
                string meta = string.Join(", ", _settings.Artists);
                if (meta.Length > 0)
                {
                    width = _settings.MetaPaint.MeasureWidth(meta);
                    if (width > maxWidth)
                    {
                        maxWidth = width;
                        maxLine = meta;
                    }
                }
            }

            foreach (string line in _textLines)
            {
                LineInfo info = GetMaxLineWidth(line);
                if (info.Width > maxWidth)
                {
                    maxWidth = info.Width;
                    maxLine = info.Line;
                }
            }

            // Nothing to measure leaves every size unchanged.
            if (maxLine == null)
            {
                return;
            }

            // Width is now set
            TextDisplaySettings settings = file.TextDisplaySettings;
            width = maxWidth;
            // The usable width is the page width minus the left and right margins; for example,
            // 900 - 20 - 20 gives 860.
            float maxPageWidth = _settings.PageWidth - _settings.LeftMargin - _settings.RightMargin;

            // direction records the first move. Growing continues while the text fits; once it no
            // longer fits, the size drops by 1 and the loop stops. Shrinking continues while the
            // text is too wide and stops at the first size that fits. A width exactly equal to the
            // limit stops at once. For example, with a limit of 800: size 22 measuring 790 grows
            // to 23, which measures 805, then drops back to 22.
            int direction = 0;
            while (true)
            {
                if (width < maxPageWidth)
                {
                    if (direction == -1)
                    {
                        break;
                    }

                    settings.LyricsSize++;
                    direction = 1;
                }
                else
                {
                    if (!(width > maxPageWidth))
                    {
                        break;
                    }

                    settings.LyricsSize--;
                    if (direction == 1)
                    {
                        break;
                    }

                    direction = -1;
                }

                paint.FontSize = settings.LyricsSize;
                width = paint.MeasureWidth(maxLine);
            }

            // The fitted size is capped at 39 and then at TextConfig.MaxAutoFontSize, whichever is
            // lower.
            if (settings.LyricsSize > 39)
            {
                settings.LyricsSize = 39;
            }
            if (settings.LyricsSize > TextConfig.MaxAutoFontSize)
            {
                settings.LyricsSize = TextConfig.MaxAutoFontSize;
            }

            // The other sizes follow the lyrics size, with the title 7 larger: lyrics 22 gives a
            // title of 29.
            settings.TitleSize = settings.LyricsSize + 7;
            settings.ChordsSize = settings.LyricsSize;
            settings.MetaSize = settings.LyricsSize;
            settings.ChorusSize = settings.LyricsSize;
            settings.TabSize = settings.LyricsSize;

            // Reset check again - If a line break occurs, reduce by 1 and start over
            try
            {
                bool pageBreakOccured;
                do
                {
                    pageBreakOccured = false;
                    RefreshDocument(Settings.PageWidth, Settings.PageHeight);
                    foreach (TextPage page in Pages)
                    {
                        if (page.LineBreakOccurred)
                        {
                            pageBreakOccured = true;
                            settings.LyricsSize--;
                            settings.TitleSize = settings.LyricsSize + 7;
                            settings.ChordsSize = settings.LyricsSize;
                            settings.MetaSize = settings.LyricsSize;
                            settings.ChorusSize = settings.LyricsSize;
                            settings.TabSize = settings.LyricsSize;
                            break;
                        }
                    }
                }
                while (pageBreakOccured);
            }
            catch (Exception)
            {
            }
        }
        #endregion
    }
}
