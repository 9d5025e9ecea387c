/*
 * Turns a delimited song list into Song objects that all refer to one PDF file. InitializeColumns
 * must run first on the header line. It picks the column delimiter and maps each header cell to a
 * field code through _fieldMap. When the whole line yields one unrecognized cell, it falls back to
 * a title-then-pages layout instead. ReadLines then splits each following line into exactly one
 * value per recorded column, honoring quoted values that may run over several lines, and passes
 * them to CreateSong. CreateSong sends each cell to a field or to a Set helper that splits on '|'.
 * Setlist names are not put on the song but collected in SetlistMap, keyed by song, for the caller
 * to read after parsing.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Text;
using Utility;

namespace SelbeVel
{
    public class CsvParser
    {
        /// <summary>
        /// Null until InitializeColumns fails; it then holds the message for the first failed
        /// check, which GetErrorMsg returns. A later successful call does not clear it.
        /// </summary>
        private string _errorMsg = null;
        private string _csvFile = null;
        private string _pdfFile = null;
        /// <summary>
        /// Set at the start of each ReadLines call from the PDF's contents and copied into every
        /// SongFile made in that run; it is -1 when FileUtils.Hash could not read the file.
        /// </summary>
        private int _pdfHash = 0;

        // contains the order of columns parsed in the header
        private List<CsvColumn> _columns = new List<CsvColumn>();
        // map of songs to their corresponding setlists
        private Dictionary<Song, List<Setlist>> _setlistMap = new Dictionary<Song, List<Setlist>>();

        /// <summary>
        /// Field codes used as values in _fieldMap and as case labels in CreateSong; COLUMN_INVALID
        /// marks a header cell that matched no key, and CreateSong skips cells under such columns.
        /// </summary>
        public const int COLUMN_INVALID = -1;
        public const int COLUMN_TITLE = 0;
        public const int COLUMN_ARTISTS = 1;
        public const int COLUMN_ALBUMS = 2;
        public const int COLUMN_GENRES = 3;
        public const int COLUMN_COMPOSERS = 4;
        public const int COLUMN_SOURCE_TYPES = 5;
        public const int COLUMN_CUSTOM_GROUPS = 6;
        public const int COLUMN_KEYS = 7;
        public const int COLUMN_SIGNATURES = 8;
        public const int COLUMN_CUSTOM = 9;
        public const int COLUMN_CUSTOM_2 = 10;
        public const int COLUMN_TEMPOS = 11;
        public const int COLUMN_DIFFICULTY = 12;
        public const int COLUMN_DURATION = 13;
        public const int COLUMN_RATING = 14;
        public const int COLUMN_YEARS = 15;
        public const int COLUMN_SORT_TITLE = 16;
        public const int COLUMN_AUDIO_FILES = 17;
        public const int COLUMN_PAGES = 18;
        public const int COLUMN_KEYWORDS = 19;
        public const int COLUMN_SETLISTS = 20;
        public const int COLUMN_COLLECTIONS = 21;

        /// <summary>
        /// All lower case so they match header cells after InitializeColumns lowers them; the title
        /// and pages names are also searched by DetermineDelimiter and used by the fallback layout.
        /// </summary>
        public const string COLUMN_TITLE_NAME = "title";
        public const string COLUMN_ARTISTS_NAME = "artists";
        public const string COLUMN_ALBUMS_NAME = "albums";
        public const string COLUMN_GENRES_NAME = "genres";
        public const string COLUMN_COMPOSERS_NAME = "composers";
        public const string COLUMN_SOURCE_TYPES_NAME = "source types";
        public const string COLUMN_CUSTOM_GROUPS_NAME = "custom groups";
        public const string COLUMN_KEYS_NAME = "keys";
        public const string COLUMN_SIGNATURES_NAME = "signatures";
        public const string COLUMN_CUSTOM_NAME = "custom";
        public const string COLUMN_CUSTOM2_NAME = "custom2";
        public const string COLUMN_TEMPOS_NAME = "tempos";
        public const string COLUMN_DIFFICULTY_NAME = "difficulty";
        public const string COLUMN_DURATION_NAME = "duration";
        public const string COLUMN_RATING_NAME = "rating";
        public const string COLUMN_YEARS_NAME = "years";
        public const string COLUMN_SORT_TITLE_NAME = "sort title";
        public const string COLUMN_AUDIO_FILES_NAME = "audio files";
        public const string COLUMN_PAGES_NAME = "pages";
        public const string COLUMN_KEYWORDS_NAME = "keywords";
        public const string COLUMN_SETLISTS_NAME = "setlists";
        public const string COLUMN_COLLECTIONS_NAME = "collections";

        /// <summary>
        /// Keys are lower-case because InitializeColumns lowers each header cell before the lookup.
        /// Several spellings map to one field, so "sort title", "sorttitle" and "page_order" are
        /// all accepted. Adding a key that equals one already present throws when the type is first
        /// used; the configured custom group name is added only when it is not already a key.
        /// </summary>
        private static Dictionary<string, int> _fieldMap = new Dictionary<string, int>()
        {
            { COLUMN_TITLE_NAME, COLUMN_TITLE },
            { COLUMN_ARTISTS_NAME, COLUMN_ARTISTS },
            { COLUMN_ALBUMS_NAME, COLUMN_ALBUMS },
            { COLUMN_GENRES_NAME, COLUMN_GENRES },
            { COLUMN_COMPOSERS_NAME, COLUMN_COMPOSERS },
            { COLUMN_SOURCE_TYPES_NAME, COLUMN_SOURCE_TYPES },
            { "sourcetypes", COLUMN_SOURCE_TYPES },
            { COLUMN_CUSTOM_GROUPS_NAME, COLUMN_CUSTOM_GROUPS },
            { "customgroups", COLUMN_CUSTOM_GROUPS },
            { COLUMN_KEYS_NAME, COLUMN_KEYS },
            { COLUMN_SIGNATURES_NAME, COLUMN_SIGNATURES },
            { COLUMN_CUSTOM_NAME, COLUMN_CUSTOM },
            { COLUMN_CUSTOM2_NAME, COLUMN_CUSTOM_2 },
            { COLUMN_TEMPOS_NAME, COLUMN_TEMPOS },
            { COLUMN_DIFFICULTY_NAME, COLUMN_DIFFICULTY },
            { COLUMN_DURATION_NAME, COLUMN_DURATION },
            { COLUMN_RATING_NAME, COLUMN_RATING },
            { COLUMN_YEARS_NAME, COLUMN_YEARS },
            { COLUMN_SORT_TITLE_NAME, COLUMN_SORT_TITLE },
            { "sorttitle", COLUMN_SORT_TITLE },
            { COLUMN_AUDIO_FILES_NAME, COLUMN_AUDIO_FILES },
            { "audiofiles", COLUMN_AUDIO_FILES },
            { COLUMN_PAGES_NAME, COLUMN_PAGES },
            { COLUMN_KEYWORDS_NAME, COLUMN_KEYWORDS },
            { COLUMN_SETLISTS_NAME, COLUMN_SETLISTS },
            { "collections", COLUMN_COLLECTIONS },
            { "page_order", COLUMN_PAGES },
            { "source_types", COLUMN_SOURCE_TYPES },
            { "custom_groups", COLUMN_CUSTOM_GROUPS }
        };

        /// <summary>
        /// Static field initializers run before this body, so _fieldMap is already filled here. The
        /// configured custom group name is lowered to match lowered header cells, so with a
        /// configured name of Mood a header cell "MOOD" fills the custom groups field.
        /// </summary>
        static CsvParser()
        {
            string customGroupKey = LibraryConfig.CustomGroupName.ToLower();
            if (!_fieldMap.ContainsKey(customGroupKey))
                _fieldMap.Add(customGroupKey, COLUMN_CUSTOM_GROUPS);
        }

        /// <summary>
        /// Only stores the paths and reads nothing. The PDF path, which SetPdfFile can replace,
        /// must be final before ReadLines, because ReadLines hashes it and every SongFile it
        /// creates refers to it.
        /// </summary>
        public CsvParser(string csvFile, string pdfFile)
        {
            _csvFile = csvFile;
            _pdfFile = pdfFile;
        }

        /// <summary>
        /// Determines the char to find after the word "title", ensuring that char is not
        /// an empty string.
        /// </summary>
        /// <param name="line"></param>
        /// <returns>
        /// Whether the delimiter was determined
        /// </returns>
        public bool DetermineDelimiter(string line)
        {
            // Takes the character right after the first case-insensitive "title" as the delimiter,
            // but only when it is not the line's last character. Example: "Title;Artists;Pages"
            // gives index 0 and 5 < 18, so the delimiter becomes ';'. A line ending in "title" or
            // "title;" fails this test.
            int index = line.IndexOf(COLUMN_TITLE_NAME, StringComparison.OrdinalIgnoreCase);

            // add the number of characters in "title"
            if (index >= 0 && index + 5 < line.Length-1)
            {
                COLUMN_DELIMITER = line[index + 5];
                return true;
            }

            // add the number of characters in "pages"
            index = line.IndexOf(COLUMN_PAGES_NAME, StringComparison.OrdinalIgnoreCase);
            // Falls back to "pages", which also has five letters, when no usable "title" is found;
            // "Pages\tName" gives index 0 and 5 < 9, so a tab becomes the delimiter.
            if (index >= 0 && index + 5 < line.Length - 1)
            {
                COLUMN_DELIMITER = line[index + 5];
                return true;
            }
            // Neither word gave a delimiter, so COLUMN_DELIMITER keeps its current value: the ';'
            // default or one set by an earlier call on this instance.
            return false;
        }

        public string GetErrorMsg()
        {
            return _errorMsg;
        }

        public void SetPdfFile(string file)
        {
            _pdfFile = file;
        }

        /// <summary>
        /// Builds _columns from the header line, one entry per cell in order. It returns true only
        /// when both a title and a pages column are present; otherwise _errorMsg says why. _columns
        /// is appended to and never cleared, so each call adds more entries.
        /// </summary>
        public bool InitializeColumns(string line)
        {
            // Every '%' is removed before the delimiter is found, so a cell such as "%Title" still
            // matches the title key.
            line = line.Replace("%", "");
            // The return value is ignored. When neither word is found, the split below uses the
            // previous delimiter, and an unsplit line becomes one cell, which can trigger the
            // fallback layout.
            DetermineDelimiter(line);
            string[] values = line.Trim().Split(COLUMN_DELIMITER);

            if (values.Length == 0)
                return false;

            bool titleValid = false, pageValid = false, columnValid = false;
            foreach (string value in values)
            {
                // Unknown cells still get a placeholder entry, so index i of _columns keeps lining
                // up with cell i of every record.
                string lowerColumn = value.Trim().ToLower();
                int field = -1;
                if (!_fieldMap.TryGetValue(lowerColumn, out field))
                {
                    CsvColumn column = new CsvColumn("invalid", COLUMN_INVALID);
                    _columns.Add(column);
                }
                else
                {
                    // Duplicate header cells are each kept, and CreateSong applies every one. The
                    // later cell wins for fields assigned directly, and each pages column adds its
                    // own file.
                    if(field == COLUMN_TITLE)
                        titleValid = true;
                    else if (field == COLUMN_PAGES)
                        pageValid = true;
                    columnValid = true;
                    CsvColumn column = new CsvColumn(lowerColumn, field);
                    _columns.Add(column);
                }
            }

            // no columns detected, assume a singular list of song names, aka titles, assume comma as delimiter
            if (!columnValid && _columns.Count == 1 && _columns[0].Field == COLUMN_INVALID)
            {
                // Handles a first line with no usable header, such as "Amazing Grace,12". No
                // delimiter word is found, so the ';' split leaves one unrecognized cell, and the
                // line is re-split on commas into "Amazing Grace" and "12".
                _columns.Clear();
                COLUMN_DELIMITER = ',';
                // reformat values
                if (values.Length == 1)
                {
                    values = line.Trim().Split(COLUMN_DELIMITER);
                }

                // determine the last column index with a number
                int numIndex = -1;
                // Scans from the right for the last cell that parses as an integer. For "A,B,C,5",
                // numIndex is 3, giving the columns title, invalid, invalid and pages. For
                // "Amazing Grace,12", it is 1, giving title and pages.
                for (int i = values.Length - 1; i >= 0; i--)
                {
                    int temp = 0;
                    if (Int32.TryParse(values[i], out temp))
                    {
                        pageValid = true;
                        columnValid = true;
                        numIndex = i;
                        break;
                    }
                }

                // If no cell is numeric, columnValid stays false and _columns stays empty, so the
                // first error check below fails.
                if (columnValid)
                {
                    titleValid = true;
                    // assume the first column with the names
                    _columns.Add(new CsvColumn(COLUMN_TITLE_NAME, COLUMN_TITLE));
                    // make all columns ignored in the middle
                    for (int i = 1; i < numIndex; i++)
                    {
                        _columns.Add(new CsvColumn("invalid", COLUMN_INVALID));
                    }
                    // assume the number column is the last column with pages, may not be accurate.
                    // but we don't have a lot of other options here
                    _columns.Add(new CsvColumn(COLUMN_PAGES_NAME, COLUMN_PAGES));
                }
            }

            // The checks run in this order and stop at the first failure, so only one message is
            // kept.
            if (_columns.Count == 0 || !columnValid)
            {
                _errorMsg = "All columns specified in the CSV are invalid";
                return false;
            }

            if (!titleValid)
            {
                _errorMsg = "A title column was not found in the CSV and is required";
                return false;
            }

            if (!pageValid)
            {
                _errorMsg = "A pages column was not found in the csv and is required";
                return false;
            }

            return true;
        }

        /// <summary>
        /// One entry per header cell; CreateSong reads Field to decide what cell i sets.
        /// </summary>
        private class CsvColumn
        {
            public string Name { get; set; }
            public int Field { get; set; }
            public CsvColumn(string name, int field)
            {
                this.Name = name;
                this.Field = field;
            }
        }

        /// <summary>
        /// Reads every remaining line of the reader and turns each non-blank record into a song
        /// appended to songs. InitializeColumns must run first, because the values array is sized
        /// from _columns; with no columns, each record yields an empty array and CreateSong returns
        /// null.
        /// </summary>
        public void ReadLines(System.IO.TextReader reader, List<Song> songs)    
        {
            // Hashed once per call and shared by every SongFile created below.
            _pdfHash = FileUtils.Hash(_pdfFile);
            string input = reader.ReadLine();
            // Reused for every record. Each slot is rewritten because the column loop assigns all
            // of them, and cells missing from a short line become empty strings.
            string[] values = new string[_columns.Count];
            while (input != null)
            {
                input = input.Trim();
                // Length of the physical line being read; it sizes each StringBuilder and, inside
                // quotes, marks where the next line must be fetched.
                int inc = input.Length;
                if (inc == 0)
                {
                    input = reader.ReadLine();
                    continue;
                }

                // Need to read: title,artists,albums,genres,composers,sourceTypes,customGroups,keys,signatures,
                // custom,tempos,difficultyStr,durationStr,ratingStr,years,title key,audioFiles,pageOrder,keywords,
                // setlists,collections

                // CSV format is [column1Value][delimiter][column2Value]...etc...
                int curr = 0;
                // Reset for each record but carried between its columns, so a quote opened in one
                // cell keeps delimiters literal until it is closed.
                bool inQoutes = false;
                // Exactly one value is read per column. Cells past the last column are never read,
                // and the rest of that line is dropped when the next line is read.
                for (int i=0; i< _columns.Count; i++)
                {
                    StringBuilder sb = new StringBuilder(inc);

                    while (input != null && curr < input.Length)
                    {
                        char character = input[curr];

                        // An unquoted delimiter ends the value and is consumed, so curr starts the
                        // next column on its first character.
                        if (character == COLUMN_DELIMITER && !inQoutes)
                        {
                            curr++;
                            break;
                        }
                        else if (character == '\"')
                        {
                            // A quote only opens a quoted value at the start of a line or right
                            // after a delimiter. Inside quotes, a doubled quote stands for one
                            // quote and any other quote closes the value. A
                            // quote in the middle of an unquoted value is kept as text.
                            if (inQoutes && curr + 1 < input.Length && input[curr + 1] == '\"')
                            {
                                // Example: the quoted cell "say ""hi""" yields say "hi"; the first
                                // quote of each doubled pair is skipped here and the second is
                                // appended below.
                                curr++;
                            }
                            else if (inQoutes || curr == 0 || input[curr-1] == COLUMN_DELIMITER)
                            {
                                // The quote that opens or closes a value is not added to the text.
                                inQoutes = !inQoutes;
                                curr++;
                                continue;
                            }
                        }

                        sb.Append(character);

                        curr++;

                        // A line that ends inside quotes continues on the next physical line. No
                        // line break is appended, so a value split as "a" and then "b" reads as
                        // ab, and the continuation line is not trimmed.
                        if (inQoutes && curr >= inc)
                        {
                            // need to read more lines
                            input = reader.ReadLine();
                            // End of input inside quotes ends this value. With input null, the
                            // remaining columns get empty values, and the outer loop ends after
                            // this record.
                            if (input == null) break;
                            inc = input.Length;
                            curr = 0;
                        }
                    }
                    // Trimming here also strips spaces that were inside quotes at either end of
                    // the value.
                    values[i] = sb.ToString().Trim();
                }

                // Queried for each record from the same PDF and passed to both CreateSong and the
                // default file below.
                int numPages = StorageUtils.GetNumPages(_pdfFile, "");
                Song song = CreateSong(values, numPages);
                if (song != null)
                {
                    // add a default song location if one wasn't added
                    if (song.Files.Count == 0)
                    {
                        // A record whose pages cell is empty or missing still gets a location in
                        // the PDF, using the "1-1" page order that CreateSong also falls back to.
                        var songFile = new SongFile(_pdfFile, 1, 1, "1-1", numPages, _pdfHash);
                        song.AddFile(songFile, false);
                    }
                    songs.Add(song);
                }

                input = reader.ReadLine();
            }
        }

        /// <summary>
        /// Walks columns and values in parallel up to the shorter length. Cells under invalid
        /// columns and empty cells are skipped, so those fields keep the Song's defaults. It
        /// returns null only for an empty array.
        /// </summary>
        public Song CreateSong(string[] values, int numPages)
        {
            if (values.Length == 0) return null;

            Song song = new Song();

            //  title,artists,albums,genres,composers,'source types','custom groups',keys,signatures,custom,tempos,
            //  difficulty,duration,rating,years,'sort title','audio files',pages,keywords,setlists,collections

            // first parse by custom column order
            int count = _columns.Count;

            for (int i = 0; i < values.Length && i < count; i++)
            {
                CsvColumn csvColumn = _columns[i];

                if (csvColumn.Field == COLUMN_INVALID)
                    continue;

                string str = values[i].Trim();
                if (str.Length == 0)
                    continue;

                switch (csvColumn.Field)
                {
                    case COLUMN_TITLE:
                        song.Title = str;
                        break;

                    case COLUMN_ARTISTS:
                        SetSongArtists(song, str);
                        break;

                    case COLUMN_ALBUMS:
                        SetSongAlbums(song, str);
                        break;

                    case COLUMN_GENRES:
                        SetSongGenres(song, str);
                        break;

                    case COLUMN_COMPOSERS:
                        SetSongComposers(song, str);
                        break;

                    case COLUMN_SOURCE_TYPES:
                        SetSongSourceTypes(song, str);
                        break;

                    case COLUMN_CUSTOM_GROUPS:
                        SetSongCustomGroups(song, str);
                        break;

                    case COLUMN_KEYS:
                        SetSongKeys(song, str);
                        break;

                    case COLUMN_SIGNATURES:
                        SetSongSignatures(song, str);
                        break;

                    case COLUMN_CUSTOM:
                        song.Custom = str;
                        break;

                    case COLUMN_CUSTOM_2:
                        song.Custom2 = str;
                        break;

                    case COLUMN_TEMPOS:
                        SetSongTempos(song, str);
                        break;

                    case COLUMN_DIFFICULTY:
                        // Non-numeric text becomes 0 through the SafeParseInt default, and the
                        // value is clamped to 0..14, so "20" gives 14 and "-3" gives 0.
                        song.Difficulty = CommonUtils.SafeParseInt(str, 0);
                        if (song.Difficulty < 0)
                            song.Difficulty = 0;
                        else if (song.Difficulty > 14)
                            song.Difficulty = 14;
                        break;

                    case COLUMN_DURATION:
                        // Negative durations become 0; there is no upper limit.
                        song.Duration = CommonUtils.SafeParseInt(str, 0);
                        if (song.Duration < 0)
                            song.Duration = 0;
                        break;

                    case COLUMN_RATING:
                        // Clamped to 0..5, so "7" gives 5 and "abc" gives 0.
                        song.Rating = CommonUtils.SafeParseInt(str, 0);
                        if (song.Rating < 0)
                            song.Rating = 0;
                        else if (song.Rating > 5)
                            song.Rating = 5;
                        break;

                    case COLUMN_YEARS:
                        SetSongYears(song, str);
                        break;

                    case COLUMN_SORT_TITLE:
                        song.CustomSortTitle = str;
                        break;

                    case COLUMN_AUDIO_FILES:
                        SetSongAudioFiles(song, str);
                        break;

                    case COLUMN_PAGES:
                        // A page-order string that CustomPageOrder rejects is replaced by "1-1",
                        // so any non-empty pages cell adds exactly one file to the song.
                        CustomPageOrder customPageOrder = new CustomPageOrder(str);
                        if(!customPageOrder.IsValid) str = "1-1";
                        SongFile songFile = new SongFile(_pdfFile, 1, 1, str, 0, 0, numPages, _pdfHash);
                        song.AddFile(songFile, false);
                        break;

                    case COLUMN_KEYWORDS:
                        song.Keywords = str;
                        break;

                    case COLUMN_SETLISTS:
                        // Setlists are not set on the song; SetSongSetlists records them in
                        // _setlistMap instead.
                        SetSongSetlists(song, str);
                        break;

                    case COLUMN_COLLECTIONS:
                        SetSongCollections(song, str);
                        break;
                }
            }

            return song;
        }

        /// <summary>
        /// Like the other list setters below, this splits the cell on VALUE_DELIMITER and trims
        /// each part into a new item with id -1, so "A | B" becomes the two artists A and B.
        /// </summary>
        protected void SetSongArtists(Song song, string value)
        {
            List<Artist> artists = new List<Artist>();
            string[] split = value.Split(VALUE_DELIMITER);
            foreach (var s in split)
            {
                Artist artist = new Artist(-1, s.Trim());
                artists.Add(artist);
            }
            song.SetArtists(artists);
        }

        protected void SetSongAlbums(Song song, string value){
            List<Album> albums = new List<Album>();
            string[] split = value.Split(VALUE_DELIMITER);
            foreach (var s in split) {
                Album album = new Album(-1, s.Trim());
                albums.Add(album);
            }
            song.SetAlbums(albums);
        }

        protected void SetSongGenres(Song song, string value)
        {
            List<Genre> genres = new List<Genre>();
            string[] split = value.Split(VALUE_DELIMITER);
            foreach (var s in split)
            {
                Genre genre = new Genre(-1, s.Trim());
                genres.Add(genre);
            }
            song.SetGenres(genres);
        }

        protected void SetSongComposers(Song song, string value)
        {
            List<Composer> composers = new List<Composer>();
            string[] split = value.Split(VALUE_DELIMITER);
            foreach (var s in split)
            {
                Composer composer = new Composer(-1, s.Trim());
                composers.Add(composer);
            }
            song.SetComposers(composers);
        }

        protected void SetSongSourceTypes(Song song, string value)
        {
            List<SourceType> sourceTypes = new List<SourceType>();
            string[] split = value.Split(VALUE_DELIMITER);
            foreach (var s in split)
            {
                SourceType sourceType = new SourceType(-1, s.Trim());
                sourceTypes.Add(sourceType);
            }
            song.SetSourceTypes(sourceTypes);
        }

        protected void SetSongCustomGroups(Song song, string value)
        {
            List<CustomGroup> customGroups = new List<CustomGroup>();
            string[] split = value.Split(VALUE_DELIMITER);
            foreach (var s in split)
            {
                CustomGroup customGroup = new CustomGroup(-1, s.Trim());
                customGroups.Add(customGroup);
            }
            song.SetCustomGroups(customGroups);
        }

        protected void SetSongKeys(Song song, string value)
        {
            List<Key> keys = new List<Key>();
            string[] split = value.Split(VALUE_DELIMITER);
            foreach (var s in split) {
                Key key = new Key(-1, s.Trim());
                keys.Add(key);
            }
            song.SetKeys(keys);
        }

        protected void SetSongSignatures(Song song, string value)
        {
            List<Signature> signatures = new List<Signature>();
            string[] split = value.Split(VALUE_DELIMITER);
            foreach (var s in split)
            {
                Signature signature = new Signature(-1, s.Trim());
                signatures.Add(signature);
            }
            song.SetSignatures(signatures);
        }

        /// <summary>
        /// Keeps only parts that parse as positive integers, so "120|abc|0" gives [120]. When none
        /// qualify, song.Tempos is left as it was rather than set to an empty list.
        /// </summary>
        protected void SetSongTempos(Song song, string value)
        {
            List<int> intTempos = new List<int>();
            string[] tempos = value.Split(VALUE_DELIMITER);
            foreach (string tempoStr in tempos)
            {
                int tempo = CommonUtils.SafeParseInt(tempoStr.Trim(), -1);
                if (tempo > 0)
                {
                    intTempos.Add(tempo);
                }
            }
            if(intTempos.Count > 0)
                song.Tempos = intTempos;
        }

        /// <summary>
        /// Years are kept as trimmed text; no number check is made here.
        /// </summary>
        protected void SetSongYears(Song song, string value)
        {
            List<Year> years = new List<Year>();
            string[] split = value.Split(VALUE_DELIMITER);
            foreach (var s in split)
            {
                Year year = new Year(-1, s.Trim());
                years.Add(year);
            }
            song.SetYears(years);
        }

        /// <summary>
        /// Keeps only paths that exist on disk when parsing runs and skips the rest without notice.
        /// Each file is hashed and appended to song.AudioFiles, so a second audio column adds to
        /// the first.
        /// </summary>
        protected void SetSongAudioFiles(Song song, string value)
        {
            // split on | value delimiter
            string[] values = value.Split(VALUE_DELIMITER);
            foreach (string v in values)
            {
                string val = v.Trim();
                if (!System.IO.File.Exists(val)) continue;
                AudioFile audioFile = new AudioFile(-1, "", val, 1, 0, 0, 0, 0, 0, .75f, "", 0, 1f, FileUtils.Hash(val));
                audioFile.IsFromTablet = false;
                audioFile.LocalPath = val;
                song.AudioFiles.Add(audioFile);
            }
        }

        /// <summary>
        /// Assigning by key replaces any list already stored for this song, so with two setlists
        /// columns the later one wins.
        /// </summary>
        protected void SetSongSetlists(Song song, string value)
        {
            List<Setlist> setlists = new List<Setlist>();
            string[] split = value.Split(VALUE_DELIMITER);
            foreach (var s in split)
            {
                Setlist setlist = new Setlist(s.Trim());
                setlists.Add(setlist);
            }
            _setlistMap[song] = setlists;
        }

        protected void SetSongCollections(Song song, string value)
        {
            List<Collection> collections = new List<Collection>();
            string[] split = value.Split(VALUE_DELIMITER);
            foreach (var s in split)
            {
                Collection collection = new Collection(s.Trim());
                collections.Add(collection);
            }
            song.SetCollections(collections);
        }

        /// <summary>
        /// character delimiter in the CSV
        /// </summary>
        private char COLUMN_DELIMITER = ';'; // Default to semicolon as this was the old delimiter
        /// <summary>
        /// Separates several values inside one cell, such as "Rock|Pop"; it is independent of
        /// COLUMN_DELIMITER.
        /// </summary>
        private const char VALUE_DELIMITER = '|';


        /// <summary>
        /// The live dictionary, filled while ReadLines runs; read it after parsing to attach each
        /// song's setlists.
        /// </summary>
        public Dictionary<Song, List<Setlist>> SetlistMap { get { return _setlistMap; } }
    }
}
