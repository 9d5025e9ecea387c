/*
 * Turns song text files into paginated ChordPro layouts. ChooseDocumentType reads a file ahead of
 * time to decide whether it needs this class or a plain TextDocument. ProcessLine and
 * ProcessKeyword turn directive lines into metadata kept in one ChordProSettings object, which is
 * also the base _settings after CreateSettings runs. InitializeSettings, UpdatePaints and
 * SetLyricsFontFamily build the paints and line heights that ChordProPage uses. GeneratePages and
 * BreakPage split the lines into pages and extra column pages. AutoSizeFont sizes fonts to the
 * widest line, and AddMetadata turns the parsed metadata into library groups.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Path = System.IO.Path;
using SelbeVel.Text;

namespace SelbeVel
{
	/// <summary>
	/// A TextDocument whose settings object is a ChordProSettings, so ChordPro-only metadata and
	/// paints sit beside the base settings.
	/// </summary>
	public class ChordProDocument : TextDocument
	{
		/// <summary>
		/// Refers to the same object as the base _settings once CreateSettings has run. It is a
		/// typed view that gives access to the ChordPro-only fields.
		/// </summary>
		private ChordProSettings _cpSettings;

		public ChordProDocument()
		{
			// The base flag is set at construction, alongside the IsChordPro override, which
			// returns true unconditionally.
			_isChordPro = true;
		}

		public ChordProSettings ChordProSettings => _cpSettings;

		public override bool IsChordPro
		{
			get { return true; }
		}

		/// <summary>
		/// Both fields are given the same new object, so base-class code that writes _settings and
		/// this class's code that reads _cpSettings share one set of data. It reads
		/// _file.TextDisplaySettings, so _file must be assigned before this runs.
		/// </summary>
		protected override void CreateSettings()
		{
			_cpSettings = new ChordProSettings();
			_settings = _cpSettings;
			_settings.DisplaySettings = _file.TextDisplaySettings;
		}

		public ChordProSettings GetChordProSettings()
		{
			return _cpSettings;
		}

		/// <summary>
		/// The base initialisation runs first; the italic paint below copies _settings.LyricsPaint,
		/// so that paint must exist by then. Each line height is the character height of its paint
		/// plus LineSpacing: a paint 14 units tall with spacing 3 gives 17.
		/// </summary>
		protected override void InitializeSettings(int pageWidth, int pageHeight, TextDisplaySettings displaySettings)
		{
			base.InitializeSettings(pageWidth, pageHeight, displaySettings);

            _cpSettings.CurrentLyricsFontFamily = displaySettings.FontFamily;
            _cpSettings.CurrentLyricsFontSize = displaySettings.LyricsSize;
            _cpSettings.CurrentChordsFontSize = displaySettings.ChordsSize;
            _cpSettings.CurrentTabFontSize = displaySettings.TabSize;
            _cpSettings.CurrentChorusFontSize = displaySettings.ChorusSize;

			// The fixed-width paint uses family 1, style 1 and the tab size, and CalculateTabSize
			// compares against it at the end of this method.
			_cpSettings.FixedWidthPaint = CreatePaint(displaySettings.TabSize, 1, 1, SelbeVel.Colors.BLACK);
            _cpSettings.FixedWidthLineHeight = GetCharacterHeight(_cpSettings.FixedWidthPaint);
			_cpSettings.FixedWidthLineHeight+= _cpSettings.LineSpacing;

			// Family 1 is swapped for family 0 for the bold and part-header paints. Every other
			// family value passes through unchanged.
			int numFont = displaySettings.FontFamily;
			if (numFont == 1)
			{
				numFont = 0;
			}

            _cpSettings.BoldLyricsPaint = CreatePaint(displaySettings.ChorusSize, numFont, 1, SelbeVel.Colors.BLACK);
            _cpSettings.BoldLyricsPaint.UnderlineText = true;
            _cpSettings.BoldLyricsLineHeight = GetCharacterHeight(_cpSettings.BoldLyricsPaint);
            _cpSettings.BoldLyricsLineHeight += _cpSettings.LineSpacing;
            _cpSettings.PartHeaderPaint = CreatePaint(displaySettings.ChorusSize, numFont, 1, SelbeVel.Colors.BLACK);
            _cpSettings.PartHeaderLineHeight = GetCharacterHeight(_cpSettings.PartHeaderPaint);
            _cpSettings.PartHeaderLineHeight += _cpSettings.LineSpacing;

            int lyricsNumFont = displaySettings.FontFamily;
			if (lyricsNumFont == 1)
			{
				lyricsNumFont = 0;
			}

            // Copying the lyrics paint keeps its size and colour; only the font is then changed to
            // the italic style.
            _cpSettings.ItalicLyricsPaint = new Paint(_settings.LyricsPaint);
            _cpSettings.ItalicLyricsPaint.SetFont(lyricsNumFont, Paint.FONT_STYLE_ITALIC);
            _cpSettings.ItalicLyricsLineHeight = GetCharacterHeight(_cpSettings.ItalicLyricsPaint);
            _cpSettings.ItalicLyricsLineHeight += _cpSettings.LineSpacing;

			_cpSettings.HighlightPaint = new Paint();
			_cpSettings.HighlightPaint.Color = SelbeVel.Colors.IntFromColor(System.Windows.Media.Colors.Yellow);
			// The highlight is more opaque in night mode (alpha 225) than otherwise (alpha 125).
			_cpSettings.HighlightPaint.Alpha = DisplayConfig.NightMode ? 225 : 125;
			_cpSettings.HighlightPaint.Style = Paint.PaintStyle.Fill;
			// UpdateBrush is called only after Color, Alpha and Style are all set, so it receives
			// their final values.
			_cpSettings.HighlightPaint.UpdateBrush();

			_cpSettings.ChorusString = SelbeVel.Properties.Resources.Chorus;
            // Clearing the chorus lines keeps a second initialisation from carrying chorus lines
            // over from an earlier layout.
            _cpSettings.ChorusLines.Clear();
			_cpSettings.ChorusPaint = CreatePaint(displaySettings.ChorusSize, displaySettings.FontFamily, 0, SelbeVel.Colors.BLACK);
            _cpSettings.ChorusLineHeight = GetCharacterHeight(_cpSettings.ChorusPaint);
			_cpSettings.ChorusLineHeight += _cpSettings.LineSpacing;

			// This runs last because CalculateTabSize reads FixedWidthPaint and
			// CurrentLyricsFontSize, which are set above.
			CalculateTabSize(displaySettings.FontFamily);
		}

		/// <summary>
		/// Clamps the size to a minimum of 4 before applying it: a size of 2 becomes 4, and 12
		/// stays 12.
		/// </summary>
		public void SetPaintSize(Paint paint, int fontSize)
		{
			if (fontSize < 4)
			{
				fontSize = 4;
			}

			paint.FontSize = fontSize;
		}

		/// <summary>
		/// Re-applies the Current* sizes to the paints that already exist and recomputes each line
		/// height. It does not rebuild any paint, so a font family change must go through
		/// SetLyricsFontFamily instead. The bold, part-header and chorus paints all follow
		/// CurrentChorusFontSize; the italic paint follows the lyrics size.
		/// </summary>
		public void UpdatePaints()
		{
			SetPaintSize(_cpSettings.LyricsPaint, _cpSettings.CurrentLyricsFontSize);
			_cpSettings.LyricsLineHeight = GetCharacterHeight(_cpSettings.LyricsPaint);
			_cpSettings.LyricsLineHeight += _cpSettings.LineSpacing;

			SetPaintSize(_cpSettings.FixedWidthPaint, _cpSettings.CurrentTabFontSize);
            _cpSettings.FixedWidthLineHeight = GetCharacterHeight(_cpSettings.FixedWidthPaint);
            _cpSettings.FixedWidthLineHeight += _cpSettings.LineSpacing;

			SetPaintSize(_cpSettings.BoldLyricsPaint, _cpSettings.CurrentChorusFontSize);
			_cpSettings.BoldLyricsLineHeight = GetCharacterHeight(_cpSettings.BoldLyricsPaint);
			_cpSettings.BoldLyricsLineHeight += _cpSettings.LineSpacing;

			SetPaintSize(_cpSettings.PartHeaderPaint, _cpSettings.CurrentChorusFontSize);
			_cpSettings.PartHeaderLineHeight = GetCharacterHeight(_cpSettings.PartHeaderPaint);
			_cpSettings.PartHeaderLineHeight += _cpSettings.LineSpacing;

			SetPaintSize(_cpSettings.ItalicLyricsPaint, _cpSettings.CurrentLyricsFontSize);
			_cpSettings.ItalicLyricsLineHeight = GetCharacterHeight(_cpSettings.ItalicLyricsPaint);
			_cpSettings.ItalicLyricsLineHeight += _cpSettings.LineSpacing;

			SetPaintSize(_cpSettings.ChorusPaint, _cpSettings.CurrentChorusFontSize);
			_cpSettings.ChorusLineHeight = GetCharacterHeight(_cpSettings.ChorusPaint);
			_cpSettings.ChorusLineHeight += _cpSettings.LineSpacing;
		}

		/// <summary>
		/// Sets Tab to the number of lyrics-font spaces that best matches the width of four
		/// fixed-width spaces, rounded to the nearest whole number. For example, a tab width of 40
		/// and a space width of 6 give 6.67 + 0.5 = 7.17, which truncates to 7 spaces. Family 1
		/// skips the measuring and uses four spaces.
		/// </summary>
		public void CalculateTabSize(int fontFamily)
		{
			if (fontFamily == 1)
			{
				_cpSettings.Tab = "    ";
				return;
			}

			// FixedWidthPaint is reused when its size equals the lyrics size. Otherwise a
			// temporary family-1 paint is built at the current lyrics size, so the tab is always
			// measured at the lyrics size.
			Paint temp = _settings.LyricsPaint.FontSize == _cpSettings.FixedWidthPaint.FontSize ? _cpSettings.FixedWidthPaint : CreatePaint(_cpSettings.CurrentLyricsFontSize, 1, 1, SelbeVel.Colors.BLACK);
			float tabWidth = temp.MeasureWidth("    ");
			float spaceWidth = _settings.LyricsPaint.MeasureWidth(" ");

			int numSpaces = (int)((tabWidth / spaceWidth) + 0.5f);

			StringBuilder tab = new StringBuilder(numSpaces);
			for (int i = 0; i < numSpaces; i++)
			{
				tab.Append(' ');
			}

			_cpSettings.Tab = tab.ToString();
		}

		/// <summary>
		/// Does nothing if the family is unchanged. Otherwise it rebuilds the lyrics paint, stores
		/// it as SavedPaint too, and then rebuilds the tab and every derived paint. The lyrics
		/// paint is rebuilt before CalculateTabSize and the italic copy because both of them read
		/// it.
		/// </summary>
		public void SetLyricsFontFamily(int fontFamily)
		{
			if (_cpSettings.CurrentLyricsFontFamily == fontFamily)
			{
				return;
			}

			_cpSettings.CurrentLyricsFontFamily = fontFamily;
			_settings.LyricsPaint = CreatePaint(_cpSettings.CurrentLyricsFontSize, fontFamily, 0, SelbeVel.Colors.BLACK);
			_settings.SavedPaint = _settings.LyricsPaint;

			CalculateTabSize(fontFamily);

			int numFont = fontFamily;
			if (numFont == 1)
			{
				numFont = 0;
			}

			_cpSettings.BoldLyricsPaint = CreatePaint(_cpSettings.CurrentChorusFontSize, numFont, 1, SelbeVel.Colors.BLACK);
            _cpSettings.BoldLyricsPaint.UnderlineText = true;
            _cpSettings.BoldLyricsLineHeight = GetCharacterHeight(_cpSettings.BoldLyricsPaint);
            _cpSettings.BoldLyricsLineHeight += _cpSettings.LineSpacing;
            _cpSettings.PartHeaderPaint = CreatePaint(_cpSettings.CurrentChorusFontSize, numFont, 1, SelbeVel.Colors.BLACK);
            _cpSettings.PartHeaderLineHeight = GetCharacterHeight(_cpSettings.PartHeaderPaint);
            _cpSettings.PartHeaderLineHeight += _cpSettings.LineSpacing;

			int lyricsNumFont = fontFamily;
			if (lyricsNumFont == 1)
			{
				lyricsNumFont = 0;
			}

			_cpSettings.ItalicLyricsPaint = new Paint(_settings.LyricsPaint);
			_cpSettings.ItalicLyricsPaint.SetFont(lyricsNumFont, Paint.FONT_STYLE_ITALIC);
			_cpSettings.ItalicLyricsLineHeight = GetCharacterHeight(_cpSettings.ItalicLyricsPaint);
			_cpSettings.ItalicLyricsLineHeight += _cpSettings.LineSpacing;

            _cpSettings.ChorusPaint = CreatePaint(_cpSettings.CurrentChorusFontSize, fontFamily, 0, SelbeVel.Colors.BLACK);
            _cpSettings.ChorusLineHeight = GetCharacterHeight(_cpSettings.ChorusPaint);
            _cpSettings.ChorusLineHeight += _cpSettings.LineSpacing;
		}

		/// <summary>
		/// Builds pages until every source line, queued extra line and leftover piece is placed. An
		/// empty document still gets one built page. Chorus state is reset at the start, so
		/// choruses defined in an earlier pass are not reused.
		/// </summary>
		protected override void GeneratePages()
		{
			int lineCount = _textLines.Count;
			_pageCount = 0;
			ChordProPage page = null;

            _cpSettings.ChorusLines.Clear();
            _cpSettings.ChorusDefined = false;

			if (lineCount == 0)
			{
				page = new ChordProPage(this, _pageCount);
				_pages.Add(page);
				page.Build(this, _cpSettings);
				_pageCount++;
				return;
			}

			// Build returns the content that did not fit on the page. Leftover lyrics are read
			// only when there is such content, so the loop ends only after the reader is exhausted
			// and nothing is left over.
			while (_curLine < lineCount || _extraLines.Count > 0 || _leftOver != null || _leftOverLyrics != null)
			{
				if (page == null)
				{
					page = new ChordProPage(this, _pageCount);
					_pages.Add(page);
				}
				_leftOver = page.Build(this, _cpSettings);
                _leftOverLyrics = _leftOver != null ? page.GetLeftOverLyrics() : null;
                page.OnEndOfPage();
				_pageCount++;
				// When a page overflows, BreakPage runs and the most recently added page is taken.
				// That page continues in the next iteration instead of a fresh page being started.
				if (page.NeedsPageBreak())
				{
					page.BreakPage(this);

					// Break remaining chords/lyrics into a new page.
                    page = (ChordProPage)_pages[_pages.Count - 1];
					// Once all input has been read, the column page's lines are moved into its own
					// Lines and prebuilt directly, without another Build pass.
					if (_curLine >= lineCount && _extraLines.Count == 0)
					{
						// If the full song can fit now, no more extra columns are needed.
                        page.Lines.AddRange(page.ColumnLines);

						// Need to set this to get the correct results on the prebuild pass.
						page.Settings = _cpSettings;

                        page.CpSettings = _cpSettings;

                        // Create lines used for linked chord/lyric layout.
						page.PreBuild();

                        page.OnEndOfPage();
					}
				}
                else
				{
					// Setting page to null makes the next iteration create and register a new
					// page.
					page = null;
				}
			}

			// Every line on every page is shifted by its own RtlOffset after pagination is
			// finished.
			if (_settings.DisplaySettings.Rtl)
			{
				foreach (TextPage checkPage in _pages)
				{
					foreach (MixedLine ml in checkPage.Lines)
					{
						ml.OffsetLine(ml.RtlOffset);
					}
				}
			}
		}

		/// <summary>
		/// Moves the overflowing lines into a new ChordProPage that holds them as its only column.
		/// It records the longest line width and the vertical offset, then appends the page to
		/// _pages. IsForcedPageBreak is read from the last page before the new page is appended.
		/// </summary>
		public override void BreakPage(List<MixedLine> lines, float longestLineWidth, float height)
		{
			bool forcePageBreak = _pages[_pages.Count - 1].IsForcedPageBreak;

			ChordProPage extraColumn = new ChordProPage(this, _pageCount);
			// In multi-column left-to-right layouts, each overflow line is shifted by the left
			// margin before it becomes a column.
			if (TextConfig.UseMultipleColumns && !_settings.DisplaySettings.Rtl)
			{
				// Shift the lines to the left by the left margin.
				foreach (MixedLine ml in lines)
				{
					ml.OffsetLine(_settings.LeftMargin);
				}
			}

			extraColumn.Columns.Add(lines);
			extraColumn.ColumnLines = lines;
			extraColumn.Settings = _settings;
			extraColumn.LongestLineWidth = longestLineWidth;
			extraColumn.YOffset = height;
			_pages.Add(extraColumn);
			// A page that ended on a forced break queues an {np} directive line, so the break
			// carries on into the content that follows.
			if (forcePageBreak)
			{
				EnqueueLine("{np}", false);
			}
		}

		/// <summary>
		/// Trimmed lines starting with '#' are dropped. Pango tags are removed. A directive that
		/// ProcessKeyword accepts consumes the line; otherwise the line falls through to the
		/// plain-text header checks and finally to base processing.
		/// </summary>
		protected override void ProcessLine(string line)
		{
			if (line.Trim().StartsWith("#"))
			{
				// Ignore comments.
				return;
			}

			// Strip out any Pango tags used in OpenSong's ChordPro files.
			line = _pangoMatcher.Replace(line, "");

			int cpIndex = line.IndexOf('{');
			if (cpIndex >= 0)
			{
				ChordProKeyword keyword = TextPage.GetChordProKeyword(line, cpIndex);
				if (keyword != null && ProcessKeyword(keyword))
				{
					return;
				}
			}

			// The "Title:" check takes priority and matches anywhere in the line; the text after
			// it is trimmed, so "Title: Amazing" records "Amazing". The offsets 9 and 7 below are
			// the lengths of "Subtitle:" and "Artist:", and that text is not trimmed.
			cpIndex = line.IndexOf("Title:");
			if (cpIndex < 0)
			{
				cpIndex = line.IndexOf("Subtitle:");
				if (cpIndex>=0)
				{
					_cpSettings.Subtitles.Add(line.Substring(cpIndex + 9));
					return;
				}

				cpIndex = line.IndexOf("Artist:");
				if(cpIndex>=0)
				{
					_settings.Artists.Add(line.Substring(cpIndex + 7));
					return;
				}
			}
			else
			{
				_settings.Titles.Add(line.Substring(cpIndex + 6).Trim());
				return;
			}

			base.ProcessLine(line);
		}

		/// <summary>
		/// Returns true only when the directive was consumed. An unknown keyword, an empty command,
		/// a number that fails to parse, or a keyword that no case handles returns false, and the
		/// caller then treats the line as text.
		/// </summary>
		protected bool ProcessKeyword(ChordProKeyword keyword)
		{
			int keywordInt = -1;
			if (!ChordProKeyword.KeywordMap.TryGetValue(keyword.Keyword, out keywordInt) || String.IsNullOrEmpty(keyword.Command))
			{
				return false;
			}

			switch (keywordInt)
			{
				case ChordProKeyword.KEYWORD_TITLE:
					_cpSettings.Titles.Add(keyword.Command);
                    break;

				case ChordProKeyword.KEYWORD_SUBTITLE:
					_cpSettings.Subtitles.Add(keyword.Command);
                    break;

				case ChordProKeyword.KEYWORD_ALBUM:
				case ChordProKeyword.KEYWORD_ALBUM_SHORT:
					_cpSettings.Albums.Add(keyword.Command);
					break;

				case ChordProKeyword.KEYWORD_ARTIST:
					_cpSettings.Artists.Add(keyword.Command);
					break;

                case ChordProKeyword.KEYWORD_COMPOSER:
                    _cpSettings.Composers.Add(keyword.Command);
                    break;

                case ChordProKeyword.KEYWORD_YEAR:
                    _cpSettings.Years.Add(keyword.Command);
                    break;

				// The key string is always recorded. The document key is replaced only when the
				// chord parses with a root note, is not a base-only chord, and display settings
				// exist.
				case ChordProKeyword.KEYWORD_KEY:
					{
						Chord chord = Chord.ParseChord(keyword.Command, false, _settings.SourceLocale, _settings.DisplayLocale);
						if (chord != null && chord.RootNote != -1 && !chord.BaseChordOnly && _cpSettings.DisplaySettings != null)
						{
							_cpSettings.FoundKey = true;
							_cpSettings.DisplaySettings.DocKey = new SelbeVel.Text.Key(chord);
							_cpSettings.DisplaySettings.ImportKeyToAdd = _cpSettings.DisplaySettings.DocKey;
						}

						_cpSettings.Keys.Add(keyword.Command);
					}
					break;

				// A non-numeric capo rejects the directive, and a capo above 20 is stored as -1.
				case ChordProKeyword.KEYWORD_CAPO:
					try
					{
						_cpSettings.Capo = Int32.Parse(keyword.Command);
						if (_cpSettings.Capo > 20)
						{
							_cpSettings.Capo = -1;
						}
					}
					catch (Exception)
					{
						return false;
					}
					break;

				case ChordProKeyword.KEYWORD_TEMPO:
					try
					{
						_cpSettings.Tempos.Add(Int32.Parse(keyword.Command));
					}
					catch (Exception)
					{
						return false;
					}
					break;

				case ChordProKeyword.KEYWORD_TIME:
					_cpSettings.TimeSigs.Add(keyword.Command);
					break;

                // A plain integer is stored as it is. Any other text is converted by
                // TimeUtils.ConvertDurationToSeconds, and the directive is rejected only if both
                // attempts throw.
                case ChordProKeyword.KEYWORD_DURATION:
                    try
                    {
                        _cpSettings.Duration = Int32.Parse(keyword.Command);
                    }
                    catch (Exception)
                    {
                        try
                        {
                            _cpSettings.Duration = TimeUtils.ConvertDurationToSeconds(keyword.Command);
                        }
                        catch (Exception)
                        {
                            return false;
                        }
                    }
                    break;

                case ChordProKeyword.KEYWORD_STRUCTURE:
					_cpSettings.Structure = keyword.Command;
					break;

				case ChordProKeyword.KEYWORD_CUSTOM_CHORDS:
					_cpSettings.CustomChords.Add(keyword.Command);
					break;

				case ChordProKeyword.KEYWORD_COPYRIGHT:
					_cpSettings.CopyRight = keyword.Command;
					break;

                case ChordProKeyword.KEYWORD_FOOTER:
                    _cpSettings.Footer = keyword.Command;
                    break;

                case ChordProKeyword.KEYWORD_META:
                    ProcessMeta(keyword.Command);
                    break;

				// Keyword values 32 and 33 are accepted as consumed without storing anything.
				case 32:
				case 33:
					break;

				default:
					return false;
			}

			return true;
		}

		/// <summary>
		/// Splits the meta text on spaces and needs at least a key and one value. The value is
		/// taken from the original text, starting at the first word after the key, so inner spacing
		/// is kept: "genre Folk  Rock" gives key "genre" and value "Folk  Rock".
		/// </summary>
		private void ProcessMeta(string text)
        {
			string[] parts = text.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
			if (parts.Length <= 1)
            {
				return;
            }

			string metaKey = parts[0].ToLower();
			string metaValue = text.Substring(text.IndexOf(parts[1], metaKey.Length));

			// Some variants used by other software.
			int keywordInt = -1;
			// Keys that match a regular directive are first tried as that directive; for example
			// "artist Name" adds to Artists. Only if that fails is the value stored as an
			// additional property.
			if (ChordProKeyword.KeywordMap.TryGetValue(metaKey, out keywordInt))
			{
				if (ProcessKeyword(new ChordProKeyword(metaKey, metaValue)))
				{
					return;
				}
			}

			// These keywords are not directly supported, so add to a dictionary of lists.
			List<string> values;
			// Values build up per lowercased key, so a key that appears more than once keeps every
			// value in file order.
			if (!_cpSettings.AdditionalProperties.TryGetValue(metaKey, out values))
			{
				values = new List<string>();
				_cpSettings.AdditionalProperties[metaKey.ToLower()] = values;
			}
			values.Add(metaValue);

			// Check for notation meta keywords.
			if (metaKey.Equals("notation"))
            {
				string sourceOverride = parts[1];
				if (sourceOverride.Equals("Default", StringComparison.OrdinalIgnoreCase) || sourceOverride.Equals("Common", StringComparison.OrdinalIgnoreCase))
				{
					_settings.SourceLocale = Chord.DEFAULT_STYLE;
				}
				else if (sourceOverride.Equals("Cestina", StringComparison.OrdinalIgnoreCase) || sourceOverride.Equals("Czech", StringComparison.OrdinalIgnoreCase))
				{
					_settings.SourceLocale = Chord.CZECH_STYLE;
				}
				else if (sourceOverride.Equals("Deutsch", StringComparison.OrdinalIgnoreCase) || sourceOverride.Equals("German", StringComparison.OrdinalIgnoreCase))
				{
					_settings.SourceLocale = Chord.GERMAN_STYLE;
				}
                else if (sourceOverride.Equals("Scandinavian", StringComparison.OrdinalIgnoreCase) || sourceOverride.Equals("Dutch", StringComparison.OrdinalIgnoreCase))
                {
                    _settings.SourceLocale = Chord.SCANDENAVIAN_STYLE;
                }

				_settings.SourceLocaleOverriden = _settings.SourceLocale != TextConfig.SourceChordLocale;

				if (parts.Length >= 3)
                {
					string displayOverride = parts[2];
					if (displayOverride.Equals("Default", StringComparison.OrdinalIgnoreCase) || displayOverride.Equals("Common", StringComparison.OrdinalIgnoreCase))
					{
						_settings.DisplayLocale = Chord.DEFAULT_STYLE;
					}
					else if (displayOverride.Equals("Cestina", StringComparison.OrdinalIgnoreCase) || displayOverride.Equals("Czech", StringComparison.OrdinalIgnoreCase))
					{
						_settings.DisplayLocale = Chord.CZECH_STYLE;
					}
					else if (displayOverride.Equals("Deutsch", StringComparison.OrdinalIgnoreCase) || displayOverride.Equals("German", StringComparison.OrdinalIgnoreCase))
					{
						_settings.DisplayLocale = Chord.GERMAN_STYLE;
					}
                    else if (displayOverride.Equals("Scandinavian", StringComparison.OrdinalIgnoreCase) || displayOverride.Equals("Dutch", StringComparison.OrdinalIgnoreCase))
                    {
                        _settings.DisplayLocale = Chord.SCANDENAVIAN_STYLE;
                    }

					_settings.DisplayLocaleOverriden = _settings.DisplayLocale != TextConfig.DisplayChordLocale;
				}
            }
		}

		/// <summary>
		/// Registers the parsed metadata strings as library groups through CheckNewGroup and
		/// collects the resulting group objects into list. Keys go through a temporary list first,
		/// so that list.Keys gains no duplicates; the other groups are passed list's own
		/// collections directly.
		/// </summary>
		public static void AddMetadata(DocumentSettings settings, LibraryDataManager ldm, Song song, GroupAddList list,
			SongFile file)
		{
			if (settings.Keys.Count > 0)
			{
				List<Key> tempList = new List<Key>();
				foreach (string key in settings.Keys)
				{
					ldm.CheckNewGroup(Key._dbList, key, Key.DB_TYPE, tempList);
				}
				foreach (Key k in tempList)
				{
					if (!list.Keys.Contains(k))
					{
						list.Keys.Add(k);
					}
				}
			}

			// If chord charts are detected and there are no keys set yet, add the key to the library and list.
			if (song.Keys == null || song.Keys.Length == 0)
			{
				if (settings.TotalNumberOfChords > 0)
				{
					string defaultKey = file.TextDisplaySettings.ImportKeyToAdd.ToString();
					if (defaultKey != null && defaultKey.Length > 0)
					{
						ldm.CheckNewGroup(Key._dbList, defaultKey, Key.DB_TYPE, list.Keys);
					}
				}
			}

			if (settings.Artists.Count > 0)
			{
				foreach (string artist in settings.Artists)
				{
					ldm.CheckNewGroup(Artist._dbList, artist, Artist.DB_TYPE, list.Artists);
				}
			}

            if (settings.Composers.Count > 0)
            {
                foreach (string composer in settings.Composers)
                {
                    ldm.CheckNewGroup(Composer._dbList, composer, Composer.DB_TYPE, list.Composers);
                }
            }

            if (settings.Years.Count > 0)
            {
                foreach (string year in settings.Years)
                {
                    ldm.CheckNewGroup(Year._dbList, year, Year.DB_TYPE, list.Years);
                }
            }

			// Albums, time signatures and additional properties exist only on ChordProSettings, so
			// they are skipped for any other settings type.
			ChordProSettings cpSettings = settings as ChordProSettings;
			if (cpSettings != null)
			{
				if (cpSettings.Albums.Count > 0)
				{
					foreach (string album in cpSettings.Albums)
					{
						ldm.CheckNewGroup(Album._dbList, album, Album.DB_TYPE, list.Albums);
					}
				}

                if (cpSettings.TimeSigs.Count > 0)
                {
                    foreach (string ts in cpSettings.TimeSigs)
                    {
                        ldm.CheckNewGroup(Signature._dbList, ts, Signature.DB_TYPE, list.Signatures);
                    }
                }

				ProcessAdditionalProperties(cpSettings, ldm, song, list);
			}
		}

		/// <summary>
		/// Applies the meta keys that ProcessMeta stored, using the lowercase keys it produced and
		/// exact comparison. Single-valued fields take values[0], the first occurrence. Most of
		/// them only fill a field that is empty or zero, so existing song data wins; id and songid
		/// are the exception and overwrite SongId whenever the value parses.
		/// </summary>
		public static void ProcessAdditionalProperties(ChordProSettings settings, LibraryDataManager ldm, Song song, GroupAddList list)
		{
			if (settings == null || ldm == null || list == null)
			{
				return;
			}

			foreach (KeyValuePair<string, List<string>> kvp in settings.AdditionalProperties)
			{
				string key = kvp.Key;
				List<string> values = kvp.Value;

				if (key.Equals(@"id") || key.Equals("songid"))
				{
					song.SongId = CommonUtils.SafeParseInt(values[0], song.SongId);
				}
                else if (key.Equals(@"sorttitle"))
                {
                    if (string.IsNullOrEmpty(song.CustomSortTitle))
                    {
                        song.CustomSortTitle = values[0];
                    }
                }
				else if (key.Equals("collection"))
				{
					foreach (string value in values)
					{
						ldm.CheckNewGroup(Collection._dbList, value, Collection.DB_TYPE, list.Collections);
					}
				}
                else if (key.Equals("setlist"))
                {
                    foreach (string value in values)
                    {
                        ldm.CheckNewGroup(Setlist._dbList, value, Setlist.DB_TYPE, list.Setlists);
                    }
                }
                else if (key.Equals("source"))
                {
                    foreach (string value in values)
                    {
                        ldm.CheckNewGroup(SourceType._dbList, value, SourceType.DB_TYPE, list.SourceTypes);
                    }
                }
                else if (key.Equals("genre"))
                {
                    foreach (string value in values)
                    {
                        ldm.CheckNewGroup(Genre._dbList, value, Genre.DB_TYPE, list.Genres);
                    }
                }
                else if (key.Equals("difficulty"))
                {
                    // Difficulty values 1 to 14 are stored one lower, so "3" becomes 2. Anything
                    // out of range or non-numeric is ignored.
                    if (song.Difficulty == 0)
                    {
                        int diff = 0;
                        int.TryParse(values[0], out diff);
                        if (diff > 0 && diff <= 14)
                        {
                            song.Difficulty = diff - 1;
                        }
                    }
                }
                else if (key.Equals("custom"))
                {
                    if (string.IsNullOrEmpty(song.Custom))
                    {
                        song.Custom = values[0];
                    }
                }
                else if (key.Equals("custom2"))
                {
                    if (string.IsNullOrEmpty(song.Custom2))
                    {
                        song.Custom2 = values[0];
                    }
                }
                else if (key.Equals("customgroup"))
                {
                    foreach (string value in values)
                    {
                        ldm.CheckNewGroup(CustomGroup._dbList, value, CustomGroup.DB_TYPE, list.CustomGroups);
                    }
                }
                else if (key.Equals("keywords"))
                {
                    if (string.IsNullOrEmpty(song.Keywords))
                    {
                        song.Keywords = String.Join(", ", values);
                    }
                    else
                    {
                        song.Keywords = song.Keywords + ", " + String.Join(", ", values);
                    }
                }
                else if (key.Equals("rating"))
                {
                    // Only a rating from 1 to 5 is applied, and only when the song has no rating
                    // yet.
                    if (song.Rating == 0)
                    {
                        int rating = 0;
                        int.TryParse(values[0], out rating);
                        if (rating > 0 && rating <= 5)
                        {
                            song.Rating = rating;
                        }
                    }
                }
			}
		}

		/// <summary>
		/// Chooses font sizes so that the widest rendered line fits the page width. It measures
		/// titles, subtitles and artists when they are shown, and then every body line with the
		/// paint that would draw it. It then steps the lyrics size by one until the widest line
		/// fits, and finally shrinks further until layout reports no line breaks. If the file lines
		/// cannot be buffered, _file is cleared and no sizes change.
		/// </summary>
		public override void AutoSizeFont(SongFile file)
		{
			_file = file;
			if (!BufferFileLines(file.Path))
			{
				_file = null;
				return;
			}

			Paint tempPaint = new Paint(_settings.LyricsPaint);
			Paint longestPaint = tempPaint;
			string longestLine = null;
			float longestWidth = 0;

			Regex chordRegex = new Regex(@"(\[.*?\])");
			Regex whitespaceRegex = new Regex(@"\s+");
			Regex sqbracketsRegex = new Regex(@"[\[\]]");

			if (_settings.DisplaySettings.ShowTitle)
			{
				int numChecks = _cpSettings.Titles.Count;
				for (int checkCount = 0; checkCount < numChecks; checkCount++)
				{
					string curTitle = _cpSettings.Titles[checkCount];
					if (!String.IsNullOrEmpty(curTitle))
					{
						float width = _settings.TitlePaint.MeasureWidth(curTitle);
						if (width > longestWidth)
						{
							longestWidth = width;
							longestLine = curTitle;
						}
					}
				}
			}

			if (_settings.DisplaySettings.ShowMeta)
			{
				int numChecks = _cpSettings.Subtitles.Count;
				for (int checkCount = 0; checkCount < numChecks; checkCount++)
				{
					string curSubtitle = _cpSettings.Subtitles[checkCount];
					if (!String.IsNullOrEmpty(curSubtitle))
					{
						float width = _settings.MetaPaint.MeasureWidth(curSubtitle);
						if (width > longestWidth)
						{
							longestWidth = width;
							longestLine = curSubtitle;
						}
					}
				}
			}

			if (_settings.DisplaySettings.ShowMeta && _cpSettings.Artists.Count > 0)
			{
				string artists = String.Join(", ", _cpSettings.Artists);
				if (artists.Length > 0)
				{
					float width = _settings.MetaPaint.MeasureWidth(artists);
					if (width > longestWidth)
					{
						longestWidth = width;
						longestLine = artists;
					}
				}
			}

			int lineCount = _textLines.Count;
			for (int lineCtr = 0; lineCtr < lineCount; lineCtr++)
			{
				Paint curPaint = tempPaint;
				string line = _textLines[lineCtr];
				if (line.Length == 0)
				{
					continue;
				}

				LineInfo maxLine = null;
				// With chords placed above, a chord-only line whose next line is also chord-only
				// or blank is measured as plain text, with its brackets turned into spaces; "[G]
				// [C]" is measured as " G   C ". Other lines with chords use GetMaxLineWidth.
				if (TextConfig.PlaceChordsAbove && line.IndexOf('[')>=0)
				{
					// Ignore any lines that consist solely of chords.
					string newLine = lineCtr + 1 < lineCount ? _textLines[lineCtr + 1] : null;
					if (newLine == null)
					{
						maxLine = GetMaxLineWidth(line);
					}
					else
					{
						string noChords = chordRegex.Replace(newLine, "");
						noChords = whitespaceRegex.Replace(noChords, "");
						if (noChords.Length == 0)
						{
							noChords = chordRegex.Replace(line, "");
							noChords = whitespaceRegex.Replace(noChords, "");
							if (noChords.Length == 0)
							{
								line = sqbracketsRegex.Replace(line, " ");
							}
							else
							{
								maxLine = GetMaxLineWidth(line);
							}
						}
						else
						{
							maxLine = GetMaxLineWidth(line);
						}
					}
				}
				if (!line.Trim().StartsWith("#"))
				{
					// For a directive, the command is the text from '{' up to the first colon or
					// space. The line becomes the argument text before '}', so only the argument
					// is measured.
					int cpIndex = line.IndexOf('{');
					if (cpIndex >= 0)
					{
						string command = null;
						int end = line.IndexOf('}', cpIndex + 1);
						if (end >= 0)
						{
							int endCommand = TextUtils.IndexOf(line, ' ', cpIndex, end);
							if (endCommand < 0)
							{
								endCommand = end;
							}
							int colon = TextUtils.IndexOf(line, ':', cpIndex + 1, endCommand);
							command = CommonUtils.SubstringEx(line, cpIndex + 1, colon >= 0 ? colon : endCommand);

							if (endCommand < end)
							{
								line = CommonUtils.SubstringEx(line, endCommand + 1, end);
							}
							else if (colon < end)
							{
								line = CommonUtils.SubstringEx(line, colon + 1, end);
							}

							int keywordInt = -1;
							// Unknown directives, font-colour meta directives and an italic start
							// whose argument is "Chorus" add nothing to the width search.
							if (!ChordProKeyword.KeywordMap.TryGetValue(command.ToLower(), out keywordInt) || keywordInt == ChordProKeyword.KEYWORD_META_FONTCOLOR ||
								(keywordInt == ChordProKeyword.KEYWORD_START_ITALIC_LYRICS && line.Equals("Chorus", StringComparison.OrdinalIgnoreCase)))
							{
								continue;
							}

							// curPaint is reset to tempPaint at the top of each iteration, so
							// these italic choices affect only the width measured for this same
							// line.
							if (keywordInt == ChordProKeyword.KEYWORD_START_ITALIC_LYRICS)
							{
								curPaint = _cpSettings.ItalicLyricsPaint;
							}
							else if (keywordInt == ChordProKeyword.KEYWORD_END_ITALIC_LYRICS)
							{
								curPaint = _cpSettings.LyricsPaint;
							}

							else if (keywordInt == ChordProKeyword.KEYWORD_START_CHORUS)
							{
								_cpSettings.InChorus = true;
								continue;
							}
							else if (keywordInt == ChordProKeyword.KEYWORD_END_CHORUS)
							{
								_cpSettings.InChorus = false;
								continue;
							}

							else if (keywordInt == ChordProKeyword.KEYWORD_TAB_START)
							{
								_cpSettings.InTab = true;
								continue;
							}
							else if (keywordInt == ChordProKeyword.KEYWORD_TAB_END)
							{
								_cpSettings.InTab = false;
								continue;
							}
						}
					}

					// Chorus lines are measured with the Tab indent in front. When GetMaxLineWidth
					// supplied the line, the indent's width is added to its stored width.
					if (_cpSettings.InChorus)
					{
						if (maxLine == null)
						{
							line = _cpSettings.Tab + line;
						}
						else
						{
							maxLine.Line = _cpSettings.Tab + maxLine.Line;
							maxLine.Width += maxLine.Paint.MeasureWidth(_cpSettings.Tab);
						}
					}

					if (_cpSettings.InTab)
					{
						curPaint = _cpSettings.FixedWidthPaint;
					}

					if (maxLine == null)
					{
						float width = curPaint.MeasureWidth(line);
						if (width > longestWidth)
						{
							longestWidth = width;
							longestLine = line;
							longestPaint = curPaint;
						}
					}
					else
					{
						// A width measured with a different paint is measured again with the paint
						// this line will actually use.
						if (maxLine.Paint != curPaint)
						{
							maxLine.Width = curPaint.MeasureWidth(maxLine.Line);
						}

						if (maxLine.Width > longestWidth)
						{
							longestWidth = maxLine.Width;
							longestLine = maxLine.Line;
							longestPaint = curPaint;
						}
					}
				}
			}

			// If nothing measurable was found, the font sizes are left untouched.
			if (longestLine == null)
			{
				return;
			}

			TextDisplaySettings settings = file.TextDisplaySettings;

			float lineWidth = longestWidth;
			float pageWidth = _settings.PageWidth - _settings.LeftMargin - _settings.RightMargin;
			int testDir = 0;
			// testDir records the direction of the last step. The size grows by 1 while the line
			// is narrower than the page, and stops once a shrink has made it fit. It shrinks while
			// the line is wider, and stops right after a shrink that follows growth. For example,
			// growing from 12 until size 20 overflows ends with size 19. An exact match stops at
			// once.
			while (true)
			{
				if (lineWidth < pageWidth)
				{
					if (testDir == -1)
					{
						break;
					}
					settings.LyricsSize += 1;
					testDir = 1;
				}
				else if (lineWidth > pageWidth)
				{
					settings.LyricsSize -= 1;
					if (testDir == 1)
					{
						break;
					}
					testDir = -1;
				}
				else
				{
					break;
				}
				longestPaint.FontSize = settings.LyricsSize;
				lineWidth = longestPaint.MeasureWidth(longestLine);
			}

			// The size is capped at 59 and then at TextConfig.MaxAutoFontSize. The title is set 7
			// larger, and all the other sizes equal the lyrics size.
			if (settings.LyricsSize > 59)
			{
				settings.LyricsSize = 59;
			}
			if (settings.LyricsSize > TextConfig.MaxAutoFontSize)
			{
				settings.LyricsSize = TextConfig.MaxAutoFontSize;
			}

			settings.TitleSize = settings.LyricsSize + 7;
			settings.ChordsSize = settings.LyricsSize;
			settings.MetaSize = settings.LyricsSize;
			settings.ChorusSize = settings.LyricsSize;
			settings.TabSize = settings.LyricsSize;

			// Each pass lays the document out again. If any page reports a line break, every size
			// drops by one and the pass repeats. Any exception ends the loop, leaving the sizes
			// from the last pass.
			try
			{
				bool lineBreakOccurred;
				do
				{
					lineBreakOccurred = false;
					RefreshDocument(Settings.PageWidth, Settings.PageHeight);

					foreach (TextPage page in Pages)
					{
						if (page.LineBreakOccurred)
						{
							lineBreakOccurred = true;
							settings.LyricsSize--;
							settings.TitleSize = settings.LyricsSize + 7;
							settings.ChordsSize = settings.LyricsSize;
							settings.MetaSize = settings.LyricsSize;
							settings.ChorusSize = settings.LyricsSize;
							settings.TabSize = settings.LyricsSize;
							break;
						}
					}
				} while (lineBreakOccurred);
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// Scans the file with the requested encoding and returns a ChordProDocument on the first
		/// recognised directive that has a non-empty command, or on the third line that holds at
		/// least two parseable bracketed chords. Otherwise, and whenever reading throws, it returns
		/// a plain TextDocument.
		/// </summary>
		public static TextDocument ChooseDocumentType(File file, string path, int encodingVal)
		{
			try
			{
				if (file == null)
				{
					file = new File(path);
				}

				int chordProLines = 0;
				using (StreamReader reader = new StreamReader(path, GetEncoding(encodingVal)))
				{
					string line = reader.ReadLine();
					while (line != null)
					{
						if (line.Length == 0 || line.Trim().StartsWith("#"))
						{
							line = reader.ReadLine();
							continue;
						}

						int cpIndex = line.IndexOf('{');
						if (cpIndex >= 0)
						{
							ChordProKeyword keyword = TextPage.GetChordProKeyword(line, cpIndex);
							if (keyword != null)
							{
								int keywordInt = -1;
								if (ChordProKeyword.KeywordMap.TryGetValue(keyword.Keyword, out keywordInt) && !String.IsNullOrEmpty(keyword.Command))
								{
									return new ChordProDocument();
								}
							}
						}

						int chordCount = 0;
						List<TextPage.HighlightPart> highlighted = TextPage.GetHighlightParts(line, false);

						List<string> wordList = new List<string>();
						foreach (TextPage.HighlightPart part in highlighted)
						{
							if (part.IsHighlight)
							{
								continue;
							}

							// Replacing "][" with "] [" splits chords written back to back into
							// separate words before the word split.
							string[] words = TextPage._wordRegex.Split(line.Trim().Replace("][", "] ["));
							wordList.AddRange(words);
						}

						if (wordList.Count > 0 && wordList[0].StartsWith("#"))
						{
							// Ignore comments.
							line = reader.ReadLine();
							continue;
						}

						for (int ctr = 0; ctr < wordList.Count; ctr++)
						{
							string word = wordList[ctr];
							if (word.Equals("[") || word.Equals("]") || word.Length == 0)
							{
								continue;
							}

							// Walks every [..] pair in the word, so "[Am]la[G]" can count two
							// chords. An unmatched '[' moves the search on to the next '['.
							int openBracket = word.IndexOf('[');
							do
							{
								int closeBracket = word.IndexOf(']', openBracket + 1);
								if (closeBracket >= 0)
								{
									Chord chord = Chord.ParseChord(CommonUtils.SubstringEx(word, openBracket + 1, closeBracket),
										true, TextConfig.SourceChordLocale, TextConfig.DisplayChordLocale);
									if (chord != null)
									{
										chordCount++;
									}
									openBracket = word.IndexOf('[', closeBracket + 1);
								}
								else
								{
									openBracket = word.IndexOf('[', openBracket + 1);
								}
							} while (openBracket >= 0);
						}

						if (chordCount >= 2)
						{
							chordProLines++;
							if (chordProLines >= 3)
							{
								return new ChordProDocument();
							}
						}

						line = reader.ReadLine();
					}
				}
			}
			catch (Exception)
			{
			}

			return new TextDocument();
		}

		/// <summary>
		/// Matches opening and closing tags with word-like names, such as &lt;b&gt; or &lt;/i&gt;,
		/// and also &lt;span ...&gt; with attributes. The non-greedy match stops each tag at the
		/// first '&gt;'.
		/// </summary>
		private static Regex _pangoMatcher = new Regex("</?([-\\w]+|span\\s.*?)>");
	}
}
