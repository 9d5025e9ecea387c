/*
 * Holds the settings and song metadata shared by document layout: chord locales, page size and
 * margins, paints with their line heights, spacing widths, display settings and a chord count.
 * Everything is a plain get/set value; the only behaviour is Clear, which empties the title,
 * artist, composer, year and key lists and resets FoundKey. Page geometry, paints, widths, locales
 * and TotalNumberOfChords survive Clear, so they can be set once and the object reused across
 * songs.
 */
using System.Collections.Generic;

namespace SelbeVel
{
	public class DocumentSettings
	{
		/// <summary>
		/// Both locales are read from TextConfig when the object is constructed, so a later change
		/// to TextConfig does not reach instances that already exist.
		/// </summary>
		public int SourceLocale { get; set; } = TextConfig.SourceChordLocale;
		public int DisplayLocale { get; set; } = TextConfig.DisplayChordLocale;
		public bool SourceLocaleOverriden { get; set; }
		public bool DisplayLocaleOverriden { get; set; }

		public bool FoundKey { get; set; }
		public Paint SavedPaint { get; set; }
		public float SavedLineHeight { get; set; }

		private int _encoding;
		private int _pageWidth;
		private int _pageHeight;
		/// <summary>
		/// These lists are created once per instance; because the properties below have public
		/// setters, a caller may swap in another list or share one list between objects, and Clear
		/// then empties that shared list for all of them.
		/// </summary>
		private List<string> _titles = new List<string>();
		private List<string> _artists = new List<string>();
		private List<string> _composers = new List<string>();
		private List<string> _years = new List<string>();
		private List<string> _keys = new List<string>();
		private float _leftMargin;
		private float _topMargin;
		private float _rightMargin;
		private float _bottomMargin;
		private Paint _titlePaint;
		private Paint _metaPaint;
		private Paint _lyricsPaint;
		private Paint _chordsPaint;
		private Paint _chordHighlight;
		private Paint _highlightPaint;
		private float _titleLineHeight;
		private float _metaLineHeight;
		private float _lyricsLineHeight;
		private float _chordsLineHeight;
		private float _lineSpacing;
		private float _columnMargin;
		private float _spaceWidth;
		private float _thinSpaceWidth;
		private float _dashWidth;
		private float _boxLineWidth;

		private TextDisplaySettings _displaySettings;
		private int _totalNumberOfChords;


		/// <summary>
		/// Clear goes through each list property, so none of them may be set to null before it is
		/// called, or the call throws. ChordProSettings overrides it and calls this version first.
		/// </summary>
		public virtual void Clear ()
		{
			Titles.Clear ();
			Artists.Clear ();
			Composers.Clear ();
			Years.Clear ();
			Keys.Clear ();
			FoundKey = false;
		}

		#region Properties

		public int Encoding { get { return _encoding; } set { _encoding = value; } }
		public int PageWidth { get { return _pageWidth; } set { _pageWidth = value; } }
		public int PageHeight { get { return _pageHeight; } set { _pageHeight = value; } }
		public List<string> Titles { get { return _titles; } set { _titles = value; } }
		public List<string> Artists { get { return _artists; } set { _artists = value; } }
		public List<string> Composers { get { return _composers; } set { _composers = value; } }
		public List<string> Years { get { return _years; } set { _years = value; } }
		public List<string> Keys { get { return _keys; } set { _keys = value; } }
		public float LeftMargin { get { return _leftMargin; } set { _leftMargin = value; } }
		public float TopMargin { get { return _topMargin; } set { _topMargin = value; } }
		public float RightMargin { get { return _rightMargin; } set { _rightMargin = value; } }
		public float BottomMargin { get { return _bottomMargin; } set { _bottomMargin = value; } }
		public Paint TitlePaint { get { return _titlePaint; } set { _titlePaint = value; } }
		public Paint MetaPaint { get { return _metaPaint; } set { _metaPaint = value; } }
		public Paint LyricsPaint { get { return _lyricsPaint; } set { _lyricsPaint = value; } }
		public Paint ChordsPaint { get { return _chordsPaint; } set { _chordsPaint = value; } }
		public Paint ChordHighlight { get { return _chordHighlight; } set { _chordHighlight = value; } }
		public Paint HighlightPaint { get { return _highlightPaint; } set { _highlightPaint = value; } }
		public float TitleLineHeight { get { return _titleLineHeight; } set { _titleLineHeight = value; } }
		public float MetaLineHeight { get { return _metaLineHeight; } set { _metaLineHeight = value; } }
		public float LyricsLineHeight { get { return _lyricsLineHeight; } set { _lyricsLineHeight = value; } }
		public float ChordsLineHeight { get { return _chordsLineHeight; } set { _chordsLineHeight = value; } }
		public float LineSpacing { get { return _lineSpacing; } set { _lineSpacing = value; } }
		public float ColumnMargin { get { return _columnMargin; } set { _columnMargin = value; } }
		public TextDisplaySettings DisplaySettings { get { return _displaySettings; } set { _displaySettings = value; } }
		public float SpaceWidth { get { return _spaceWidth; } set { _spaceWidth = value; } }
		public float ThinSpaceWidth { get { return _thinSpaceWidth; } set { _thinSpaceWidth = value; } }
		public float DashWidth { get { return _dashWidth; } set { _dashWidth = value; } }
		public float BoxLineWidth { get { return _boxLineWidth; } set { _boxLineWidth = value; } }

		/// <summary>
		/// A plain counter with no bounds check; it keeps its value across Clear.
		/// </summary>
		public int TotalNumberOfChords { get { return _totalNumberOfChords; } set { _totalNumberOfChords = value; } }

		#endregion
	}
}
