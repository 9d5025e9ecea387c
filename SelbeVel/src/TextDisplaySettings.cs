/*
 * Holds one song's display settings: font, sizes, colours, visibility flags, transpose and capo
 * state, and the document key. Field initializers and the constructor both load defaults from
 * TextConfig. Clone and Set copy every value except FileId; Set also leaves Id alone.
 * SetSharedSettings copies only the cross-song subset. GenerateTransposeKey reads DocKey,
 * TransposeSteps and UseSharps, so those must be set before it is called, and it stores the result
 * in TransposeKey.
 */
using System;
using System.Text;

namespace SelbeVel
{
    public class TextDisplaySettings
    {
        // The song ID of the song being displayed, or -1 if the settings have not been saved in the database
        private int _id = -1;
        /// <summary>
        /// Starts at 1; it is carried across by Clone and Set but not by SetSharedSettings.
        /// </summary>
        public int Version { get; set; } = 1;

        /// <summary>
        /// Three-state flag stored in UseSharps, which starts at 0, meaning not set. When it is not
        /// set, GenerateTransposeKey lets the document key decide between sharps and flats.
        /// </summary>
        public const int USE_SHARPS_NOT_SET = 0;
        public const int USE_SHARPS_TRUE = 1;
        public const int USE_SHARPS_FALSE = 2;

        public int UseSharps { get; set; }

        /// <summary>
        /// Stays -1 until assigned. Neither Clone nor Set copies it, so a clone always starts with
        /// -1.
        /// </summary>
        private int _fileId = -1;
        // Text encoding
        private int _encoding = TextConfig.Encoding;
        private int _fontFamily = TextConfig.FontFamily;
        private int _titleSize = TextConfig.TitleSize;
        private int _metaSize = TextConfig.MetaSize;
        private int _lyricsSize = TextConfig.LyricsSize;
        private int _chordsSize = TextConfig.ChordsSize;
        private int _tabSize = TextConfig.TabSize;
        private int _chorusSize = TextConfig.ChorusSize;
        private float _lineSpacing = TextConfig.LineSpacing;
        /// <summary>
        /// These two initial colours are overwritten by TextConfig.ChordHighlight and
        /// TextConfig.ChordColor in the constructor, so they only show through if the constructor
        /// changes.
        /// </summary>
        private int _chordHighlight = Colors.WHITE;
        private int _chordColor = Colors.BLACK;
        private int _chordStyle;
        private int _transposeSteps; //no of semi steps to transpose
        private int _transposeKey; //which key to transpose

        private int _capo;
        private int _numberOfChords = TextConfig.NumberOfChords;
        private bool _showTitle = TextConfig.ShowTitle;
        private bool _showMeta = TextConfig.ShowMeta;
        private bool _showLyrics = TextConfig.ShowLyrics;
        private bool _showChords = TextConfig.ShowChords;
        /// <summary>
        /// Transpose, capo and tab flags get no value from the constructor or ResetToDefault. They
        /// keep their initializers: false for the two enables, and TextConfig.ShowChordCharts for
        /// tabs. The constructor does load EnableCapo from TextConfig.
        /// </summary>
        private bool _enableTranspose;
        private bool _enableCapo;
        private bool _showTabs = TextConfig.ShowChordCharts;

        
        /// <summary>
        /// Empty rather than null, so callers can read Structure without a null check.
        /// </summary>
        private string _structure = "";
        /// <summary>
        /// Both keys start with value -1, and GenerateTransposeKey skips the sharps table when
        /// DocKey.TotalKey is negative.
        /// </summary>
        public SelbeVel.Text.Key DocKey { get; set; } = new SelbeVel.Text.Key(-1, false);
        public SelbeVel.Text.Key ImportKeyToAdd { get; set; } = new SelbeVel.Text.Key(-1, false);
        public bool Rtl { get; set; } = TextConfig.Rtl;

        /// <summary>
        /// Reloads every configurable default from TextConfig even though the field initializers
        /// already did. This takes in any TextConfig change made since the static defaults were
        /// read, and also sets ChordHighlight, ChordColor, ChordStyle and EnableCapo from
        /// TextConfig.
        /// </summary>
        public TextDisplaySettings(int id)
        {
            _id = id;

            _encoding = TextConfig.Encoding;
            Rtl = TextConfig.Rtl;
            _fontFamily = TextConfig.FontFamily;
            _titleSize = TextConfig.TitleSize;
            _metaSize = TextConfig.MetaSize;
            _lyricsSize = TextConfig.LyricsSize;
            _chordsSize = TextConfig.ChordsSize;
            _tabSize = TextConfig.TabSize;
            _chorusSize = TextConfig.ChorusSize;
            _lineSpacing = TextConfig.LineSpacing;
            _chordHighlight = TextConfig.ChordHighlight;
            _chordColor = TextConfig.ChordColor;
            _chordStyle = TextConfig.ChordStyle;
            _numberOfChords = TextConfig.NumberOfChords;
            _showTitle = TextConfig.ShowTitle;
            _showMeta = TextConfig.ShowMeta;
            _showLyrics = TextConfig.ShowLyrics;
            _showChords = TextConfig.ShowChords;
            _enableCapo = TextConfig.EnableCapo;
        }

        /// <summary>
        /// Restores only the appearance and visibility values. Transpose steps and key, capo, both
        /// enables, ShowTabs, Structure, DocKey, ImportKeyToAdd, UseSharps, Version, Id and FileId
        /// are kept as they are.
        /// </summary>
        public void ResetToDefault()
        {
            _encoding = TextConfig.Encoding;
            Rtl = TextConfig.Rtl;
            _fontFamily = TextConfig.FontFamily;
            _titleSize = TextConfig.TitleSize;
            _metaSize = TextConfig.MetaSize;
            _lyricsSize = TextConfig.LyricsSize;
            _chordsSize = TextConfig.ChordsSize;
            _tabSize = TextConfig.TabSize;
            _chorusSize = TextConfig.ChorusSize;
            _lineSpacing = TextConfig.LineSpacing;
            _chordHighlight = TextConfig.ChordHighlight;
            _chordColor = TextConfig.ChordColor;
            _chordStyle = TextConfig.ChordStyle;
            _numberOfChords = TextConfig.NumberOfChords;
            _showTitle = TextConfig.ShowTitle;
            _showMeta = TextConfig.ShowMeta;
            _showLyrics = TextConfig.ShowLyrics;
            _showChords = TextConfig.ShowChords;
        }

        public TextDisplaySettings Clone()
        {
            // Built through the constructor, which loads TextConfig defaults first. Every copied
            // field below then overwrites them, so the clone ends up equal to this object apart
            // from FileId.
            TextDisplaySettings clone = new TextDisplaySettings(this._id);

            clone._encoding = this._encoding;
            clone.Rtl = this.Rtl;
            clone._fontFamily = this._fontFamily;
            clone._titleSize = this._titleSize;
            clone._metaSize = this._metaSize;
            clone._lyricsSize = this._lyricsSize;
            clone._chordsSize = this._chordsSize;
            clone._tabSize = this._tabSize;
            clone._chorusSize = this._chorusSize;
            clone._lineSpacing = this._lineSpacing;
            clone._chordHighlight = this._chordHighlight;
            clone._chordColor = this._chordColor;
            clone._chordStyle = this._chordStyle;
            clone._transposeSteps = this._transposeSteps;
            clone._transposeKey = this._transposeKey;
            clone._capo = this._capo;
            clone._numberOfChords = this._numberOfChords;
            clone._showTitle = this._showTitle;
            clone._showMeta = this._showMeta;
            clone._showLyrics = this._showLyrics;
            clone._showChords = this._showChords;
            clone._enableTranspose = this._enableTranspose;
            clone._enableCapo = this._enableCapo;
            clone._showTabs = this._showTabs;
            clone._structure = this._structure;
            clone.Version = this.Version;
            // Both keys are rebuilt from KeyValue and IsMinor instead of assigning the source's
            // Key, so the clone gets its own Key objects.
            clone.DocKey = new SelbeVel.Text.Key(this.DocKey.KeyValue, this.DocKey.IsMinor);
            clone.ImportKeyToAdd = new Text.Key(this.ImportKeyToAdd.KeyValue, this.ImportKeyToAdd.IsMinor);
            clone.UseSharps = this.UseSharps;

            return clone;
        }

        public void Set(TextDisplaySettings settings)
        {
            // Copies everything Clone copies into this existing instance, but keeps this object's
            // own Id and FileId. That lets a stored record take another song's full settings
            // without changing which song it belongs to.
            this._encoding = settings._encoding;
            this.Rtl = settings.Rtl;
            this._fontFamily = settings._fontFamily;
            this._titleSize = settings._titleSize;
            this._metaSize = settings._metaSize;
            this._lyricsSize = settings._lyricsSize;
            this._chordsSize = settings._chordsSize;
            this._tabSize = settings._tabSize;
            this._chorusSize = settings._chorusSize;
            this._lineSpacing = settings._lineSpacing;
            this._chordHighlight = settings._chordHighlight;
            this._chordColor = settings._chordColor;
            this._chordStyle = settings._chordStyle;
            this._transposeSteps = settings._transposeSteps;
            this._transposeKey = settings._transposeKey;
            this._capo = settings._capo;
            this._numberOfChords = settings._numberOfChords;
            this._showTitle = settings._showTitle;
            this._showMeta = settings._showMeta;
            this._showLyrics = settings._showLyrics;
            this._showChords = settings._showChords;
            this._enableTranspose = settings._enableTranspose;
            this._enableCapo = settings._enableCapo;
            this._showTabs = settings._showTabs;
            this._structure = settings._structure;
            // As in Clone, the keys are rebuilt instead of shared with the source.
            this.DocKey = new SelbeVel.Text.Key(settings.DocKey.KeyValue, settings.DocKey.IsMinor);
            this.ImportKeyToAdd = new Text.Key(settings.ImportKeyToAdd.KeyValue, settings.ImportKeyToAdd.IsMinor);
            this.UseSharps = settings.UseSharps;
            Version = settings.Version;
        }

        /// <summary>
        /// Copies the settings meant to apply across songs. Song-specific state (transpose, capo,
        /// keys, UseSharps, Version, EnableTranspose, EnableCapo, Structure) is left alone.
        /// </summary>
        public void SetSharedSettings(TextDisplaySettings settings, bool includeRtl)
        {
            // When includeRtl is false, this object keeps its own text direction while taking the
            // rest of the shared appearance.
            if (includeRtl)
            {
                this.Rtl = settings.Rtl;
            }
            this._encoding = settings.Encoding;
            this._fontFamily = settings.FontFamily;
            this._titleSize = settings.TitleSize;
            this._metaSize = settings.MetaSize;
            this._lyricsSize = settings.LyricsSize;
            this._chordsSize = settings.ChordsSize;
            this._tabSize = settings.TabSize;
            this._chorusSize = settings.ChorusSize;
            this._lineSpacing = settings.LineSpacing;
            this._chordHighlight = settings.ChordHighlight;
            this._chordColor = settings.ChordColor;
            this._chordStyle = settings.ChordStyle;
            this._numberOfChords = settings.NumberOfChords;
            this._showTitle = settings.ShowTitle;
            this._showMeta = settings.ShowMeta;
            this._showLyrics = settings.ShowLyrics;
            this._showChords = settings.ShowChords;
            // Unlike the constructor and ResetToDefault, this copies ShowTabs but not EnableCapo.
            this._showTabs = settings.ShowTabs;
        }

        /// <summary>
        /// The sharps flag passed to DocKey.Transpose is true when UseSharps is USE_SHARPS_TRUE.
        /// When UseSharps is USE_SHARPS_NOT_SET, it comes from Chord.USES_SHARPS at
        /// DocKey.TotalKey, as long as TotalKey is not negative. Otherwise it is false. For
        /// example, UseSharps 2 gives false whatever the key, and UseSharps 0 with TotalKey -1
        /// gives false without reading the table.
        /// </summary>
        public void GenerateTransposeKey()
        {
            TransposeKey = DocKey.Transpose(TransposeSteps, UseSharps == USE_SHARPS_TRUE || (UseSharps == USE_SHARPS_NOT_SET && DocKey.TotalKey >= 0 && Chord.USES_SHARPS[DocKey.TotalKey]));
        }


        public int Id
        {
            get { return _id; }
            set { _id = value; }
        }

        public int FileId
        {
            get { return _fileId; }
            set { _fileId = value; }
        }

        public int Encoding
        {
            get { return _encoding; }
            set { _encoding = value; }
        }

        public int FontFamily
        {
            get { return _fontFamily; }
            set { _fontFamily = value; }
        }

        public int TitleSize
        {
            get { return _titleSize; }
            set { _titleSize = value; }
        }

        public int MetaSize
        {
            get { return _metaSize; }
            set { _metaSize = value; }
        }

        public int LyricsSize
        {
            get { return _lyricsSize; }
            set { _lyricsSize = value; }
        }

        public int ChordsSize
        {
            get { return _chordsSize; }
            set { _chordsSize = value; }
        }

        public int TabSize
        {
            get { return _tabSize; }
            set { _tabSize = value; }
        }

        public int ChorusSize
        {
            get { return _chorusSize; }
            set { _chorusSize = value; }
        }

        public float LineSpacing
        {
            get { return _lineSpacing; }
            set { _lineSpacing = value; }
        }

        public int ChordHighlight
        {
            get { return _chordHighlight; }
            set { _chordHighlight = value; }
        }

        public int ChordColor
        {
            get { return _chordColor; }
            set { _chordColor = value; }
        }

        public int ChordStyle
        {
            get { return _chordStyle; }
            set { _chordStyle = value; }
        }

        public int TransposeSteps
        {
            get { return _transposeSteps; }
            set { _transposeSteps = value; }
        }

        public int TransposeKey
        {
            get { return _transposeKey; }
            set { _transposeKey = value; }
        }

        public int Capo
        {
            get { return _capo; }
            set { _capo = value; }
        }

        public int NumberOfChords
        {
            get { return _numberOfChords; }
            set { _numberOfChords = value; }
        }

    
        public string Structure
        {
            get { return _structure; }
            set { _structure = value; }
        }

        public bool ShowTitle
        {
            get { return _showTitle; }
            set { _showTitle = value; }
        }

        public bool ShowMeta
        {
            get { return _showMeta; }
            set { _showMeta = value; }
        }

        public bool ShowLyrics
        {
            get { return _showLyrics; }
            set { _showLyrics = value; }
        }

        public bool ShowChords
        {
            get { return _showChords; }
            set { _showChords = value; }
        }

        public bool EnableTranspose
        {
            get { return _enableTranspose; }
            set { _enableTranspose = value; }
        }

        public bool EnableCapo
        {
            get { return _enableCapo; }
            set { _enableCapo = value; }
        }

        public bool ShowTabs
        {
            get { return _showTabs; }
            set { _showTabs = value; }
        }

        /// <summary>
        /// True only for an explicit USE_SHARPS_TRUE. With UseSharps at 0 this returns false even
        /// when GenerateTransposeKey would pick sharps from the key table.
        /// </summary>
        public bool UsesSharps
        {
            get { return UseSharps == USE_SHARPS_TRUE; }
        }
    }
}
