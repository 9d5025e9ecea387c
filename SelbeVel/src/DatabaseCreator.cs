/*
 * Builds the whole SQLite library schema with one CREATE ... IF NOT EXISTS statement per table and
 * index, so running it against an existing database only adds what is missing. Editing a column
 * list here does not change a table that already exists. The tables follow a few patterns: group
 * tables with their song link tables, per-song settings keyed by SongId, annotation detail tables
 * hanging off AnnotationsBase, and several MIDI families, each with a sysex child table. No
 * foreign keys or cascades are declared, so parent and child rows are tied together only by
 * matching id values.
 */
using System;
using System.Text;

namespace SelbeVel
{
    public class DatabaseCreator
    {
        public static void Create(SQLiteDatabase db)
        {
            // Records whether this method opened the transaction, so it commits only a transaction
            // it owns. A caller that already holds one keeps control of its commit.
            bool startedTransaction = false;

            if (!db.InTransaction())
            {
                db.BeginTransaction();
                startedTransaction = true;
            }

            // Each Id declared INTEGER PRIMARY KEY is SQLite's rowid alias, so an insert without
            // an Id gets one assigned. The DEFAULT clauses only fill columns that an INSERT leaves
            // out.
            db.ExecSQL("CREATE TABLE IF NOT EXISTS Songs(Id INTEGER PRIMARY KEY," +
                       "Title VARCHAR(255),Difficulty INTEGER,Custom VARCHAR(255) DEFAULT '',Custom2 VARCHAR(255) DEFAULT ''," +
                       "LastPage INTEGER,OrientationLock INTEGER,Duration INTEGER,Stars INTEGER DEFAULT 0,VerticalZoom FLOAT DEFAULT 1,"+
                       "SortTitle VARCHAR(255) DEFAULT '',Sharpen INTEGER DEFAULT 0,SharpenLevel INTEGER DEFAULT 4,CreationDate INTEGER DEFAULT 0,LastModified INTEGER DEFAULT 0," +
                       "Keywords VARCHAR(255) DEFAULT '',AutoStartAudio INTEGER,SongId INTEGER)");

            // The SongId index here, and on the other per-song tables below, serves lookups of a
            // song's rows without a full table scan.
            db.ExecSQL("CREATE TABLE IF NOT EXISTS SongDisplaySettings(Id INTEGER PRIMARY KEY,"+
                       "SongId INTEGER,UseDefaultAdapter INTEGER,PortraitAdapterType INTEGER,LandscapeAdapterType INTEGER,"+
                       "UseDefaultScaleMode INTEGER,PortraitScaleMode INTEGER,LandscapeScaleMode INTEGER)");
            db.ExecSQL("CREATE INDEX IF NOT EXISTS song_ds_id_idx ON SongDisplaySettings(SongId)");

            // This is the shape shared by the group tables: a text label, then SortBy, Ascending,
            // DateCreated and LastModified, with defaults of 1, 1, 0 and 0. SourceType and Genres
            // name the label column Type, Books names it Title, and the rest use Name.
            db.ExecSQL("CREATE TABLE IF NOT EXISTS SourceType(Id INTEGER PRIMARY KEY," +
                "Type VARCHAR(255),SortBy INTEGER DEFAULT 1,Ascending INTEGER DEFAULT 1,DateCreated INTEGER DEFAULT 0,LastModified INTEGER DEFAULT 0)");

            // Each group is paired with a link table of (group id, SongId). Nothing is declared
            // unique, so the schema allows the same song to be linked to a group twice, and code
            // that adds links must prevent that itself.
            db.ExecSQL("CREATE TABLE IF NOT EXISTS SourceTypeSongs(Id INTEGER PRIMARY KEY," +
                       "SourceTypeId INTEGER,SongId INTEGER)");

            // Index names only need to be unique across the database. Renaming one here would
            // create a second index on the next run and leave the old one in place, because IF NOT
            // EXISTS checks names only.
            db.ExecSQL("CREATE INDEX IF NOT EXISTS scrtype_type_id_idx ON SourceTypeSongs(SourceTypeId)");
            db.ExecSQL("CREATE INDEX IF NOT EXISTS srctype_song_id_idx ON SourceTypeSongs(SongId)");

            // The link column here is GroupId rather than a name built from the table, so code
            // that maps groups to columns must use these exact names.
            db.ExecSQL("CREATE TABLE IF NOT EXISTS CustomGroup(Id INTEGER PRIMARY KEY," +
                "Name VARCHAR(255),SortBy INTEGER DEFAULT 1,Ascending INTEGER DEFAULT 1,DateCreated INTEGER DEFAULT 0,LastModified INTEGER DEFAULT 0)");

            db.ExecSQL("CREATE TABLE IF NOT EXISTS CustomGroupSongs(Id INTEGER PRIMARY KEY," +
                       "GroupId INTEGER,SongId INTEGER)");

            db.ExecSQL("CREATE INDEX IF NOT EXISTS cgroup_group_id_idx ON CustomGroupSongs(GroupId)");
            db.ExecSQL("CREATE INDEX IF NOT EXISTS cgroup_song_id_idx ON CustomGroupSongs(SongId)");

            // Composer, and Key, Signature and Years further down, repeat the Name-based group
            // layout, each with a link table indexed on both sides.
            db.ExecSQL("CREATE TABLE IF NOT EXISTS Composer(Id INTEGER PRIMARY KEY," +
                       "Name VARCHAR(255),SortBy INTEGER DEFAULT 1,Ascending INTEGER DEFAULT 1,DateCreated INTEGER DEFAULT 0,LastModified INTEGER DEFAULT 0)");

            db.ExecSQL("CREATE TABLE IF NOT EXISTS ComposerSongs(Id INTEGER PRIMARY KEY," +
                       "ComposerId INTEGER,SongId INTEGER)");

            db.ExecSQL("CREATE INDEX IF NOT EXISTS composer_composer_id_idx ON ComposerSongs(ComposerId)");
            db.ExecSQL("CREATE INDEX IF NOT EXISTS composer_song_id_idx ON ComposerSongs(SongId)");

            // A song can own several Files rows, which are found through the SongId index. The
            // Password column defaults to '' when an insert omits it.
            db.ExecSQL("CREATE TABLE IF NOT EXISTS Files(Id INTEGER PRIMARY KEY,"+
                "SongId INTEGER,Path VARCHAR(255),PageOrder VARCHAR(255),FileSize INTEGER,"+
                "LastModified INTEGER,Source INTEGER,Type INTEGER,Password VARCHAR(255) DEFAULT '',"+
                "SourceFilePageCount INTEGER,FileHash INTEGER)");

            db.ExecSQL("CREATE INDEX IF NOT EXISTS files_song_id_idx ON Files(SongId)");

            // Rows are keyed by song plus Page, but only SongId is indexed, so a page lookup
            // filters within one song's rows.
            db.ExecSQL("CREATE TABLE IF NOT EXISTS HalfPagePos(Id INTEGER PRIMARY KEY," +
                "SongId INTEGER,Page INTEGER,Position FLOAT)");

            db.ExecSQL("CREATE INDEX IF NOT EXISTS half_page_song_id_idx ON HalfPagePos(SongId)");

            // Type and EntryId together identify what a row refers to, but only EntryId is
            // indexed.
            db.ExecSQL("CREATE TABLE IF NOT EXISTS Metrics(Id INTEGER PRIMARY KEY," +
                "Type INTEGER,EntryId INTEGER,Date INTEGER,TimeVisible INTEGER)");

            db.ExecSQL("CREATE INDEX IF NOT EXISTS metrics_id_idx ON Metrics(EntryId)");

            // Goals uses the same Type and EntryId pairing as Metrics, again indexed only on
            // EntryId.
            db.ExecSQL("CREATE TABLE IF NOT EXISTS Goals(Id INTEGER PRIMARY KEY," +
                "Duration INTEGER,Views INTEGER,Type INTEGER,EntryId INTEGER)");

            db.ExecSQL("CREATE INDEX IF NOT EXISTS goals_id_idx ON Goals(EntryId)");

            // The label column is Title, so generic group code has to read the column name instead
            // of assuming Name.
            db.ExecSQL("CREATE TABLE IF NOT EXISTS Books(Id INTEGER PRIMARY KEY,"+
                "Title VARCHAR(255),SortBy INTEGER DEFAULT 1,Ascending INTEGER DEFAULT 1,DateCreated INTEGER DEFAULT 0,LastModified INTEGER DEFAULT 0)");

            db.ExecSQL("CREATE TABLE IF NOT EXISTS BookSongs(Id INTEGER PRIMARY KEY,"+
                       "BookId INTEGER,SongId INTEGER)");

            db.ExecSQL("CREATE INDEX IF NOT EXISTS book_book_id_idx ON BookSongs(BookId)");
            db.ExecSQL("CREATE INDEX IF NOT EXISTS book_song_id_idx ON BookSongs(SongId)");

            // These table and column names match Artist._dbList exactly ("Artists", "Name", "Id",
            // "ArtistsSongs", "ArtistId", "SongId"), so renaming either side breaks the mapping.
            db.ExecSQL("CREATE TABLE IF NOT EXISTS Artists(Id INTEGER PRIMARY KEY," +
                "Name VARCHAR(255),SortBy INTEGER DEFAULT 1,Ascending INTEGER DEFAULT 1,DateCreated INTEGER DEFAULT 0,LastModified INTEGER DEFAULT 0)");

            db.ExecSQL("CREATE TABLE IF NOT EXISTS ArtistsSongs(Id INTEGER PRIMARY KEY," +
                       "ArtistId INTEGER,SongId INTEGER)");

            db.ExecSQL("CREATE INDEX IF NOT EXISTS artist_artist_id_idx ON ArtistsSongs(ArtistId)");
            db.ExecSQL("CREATE INDEX IF NOT EXISTS artist_song_id_idx ON ArtistsSongs(SongId)");

            // Like SourceType, the label column is Type, and the link table uses GenreId.
            db.ExecSQL("CREATE TABLE IF NOT EXISTS Genres(Id INTEGER PRIMARY KEY,"+
                "Type VARCHAR(255),SortBy INTEGER DEFAULT 1,Ascending INTEGER DEFAULT 1,DateCreated INTEGER DEFAULT 0,LastModified INTEGER DEFAULT 0)");

            db.ExecSQL("CREATE TABLE IF NOT EXISTS GenresSongs(Id INTEGER PRIMARY KEY,"+
                       "GenreId INTEGER,SongId INTEGER)");

            db.ExecSQL("CREATE INDEX IF NOT EXISTS genre_genre_id_idx ON GenresSongs(GenreId)");
            db.ExecSQL("CREATE INDEX IF NOT EXISTS genre_song_id_idx ON GenresSongs(SongId)");

            // Key and its KeySongs link table follow the Name-based group layout.
            db.ExecSQL("CREATE TABLE IF NOT EXISTS Key(Id INTEGER PRIMARY KEY," +
                "Name VARCHAR(255),SortBy INTEGER DEFAULT 1,Ascending INTEGER DEFAULT 1,DateCreated INTEGER DEFAULT 0,LastModified INTEGER DEFAULT 0)");

            db.ExecSQL("CREATE TABLE IF NOT EXISTS KeySongs(Id INTEGER PRIMARY KEY," +
                       "KeyId INTEGER,SongId INTEGER)");

            db.ExecSQL("CREATE INDEX IF NOT EXISTS key_key_id_idx ON KeySongs(KeyId)");
            db.ExecSQL("CREATE INDEX IF NOT EXISTS key_song_id_idx ON KeySongs(SongId)");

            // Signature groups link to songs through SignatureSongs.SignatureId.
            db.ExecSQL("CREATE TABLE IF NOT EXISTS Signature(Id INTEGER PRIMARY KEY," +
                "Name VARCHAR(255),SortBy INTEGER DEFAULT 1,Ascending INTEGER DEFAULT 1,DateCreated INTEGER DEFAULT 0,LastModified INTEGER DEFAULT 0)");

            db.ExecSQL("CREATE TABLE IF NOT EXISTS SignatureSongs(Id INTEGER PRIMARY KEY," +
                       "SignatureId INTEGER,SongId INTEGER)");

            db.ExecSQL("CREATE INDEX IF NOT EXISTS sig_sig_id_idx ON SignatureSongs(SignatureId)");
            db.ExecSQL("CREATE INDEX IF NOT EXISTS sig_song_id_idx ON SignatureSongs(SongId)");

            // Year values are stored as text in Name, like every other group label.
            db.ExecSQL("CREATE TABLE IF NOT EXISTS Years(Id INTEGER PRIMARY KEY," +
                "Name VARCHAR(255),SortBy INTEGER DEFAULT 1,Ascending INTEGER DEFAULT 1,DateCreated INTEGER DEFAULT 0,LastModified INTEGER DEFAULT 0)");

            db.ExecSQL("CREATE TABLE IF NOT EXISTS YearsSongs(Id INTEGER PRIMARY KEY," +
                       "YearId INTEGER,SongId INTEGER)");

            db.ExecSQL("CREATE INDEX IF NOT EXISTS year_year_id_idx ON YearsSongs(YearId)");
            db.ExecSQL("CREATE INDEX IF NOT EXISTS year_song_id_idx ON YearsSongs(SongId)");

            // Holds per-page zoom and pan, with separate portrait and landscape values, and is
            // looked up through the SongId index.
            db.ExecSQL("CREATE TABLE IF NOT EXISTS ZoomPerPage(Id INTEGER PRIMARY KEY,"+
                "SongId INTEGER,Page INTEGER,Zoom FLOAT,PortPanX FLOAT,PortPanY FLOAT,LandZoom FLOAT,LandPanX FLOAT,LandPanY FLOAT,"+
                "FirstHalfY INTEGER,SecondHalfY INTEGER)");

            db.ExecSQL("CREATE INDEX IF NOT EXISTS zoom_song_id_idx ON ZoomPerPage(SongId)");

            // Crop rectangles and rotation are stored per song and page as integers.
            db.ExecSQL("CREATE TABLE IF NOT EXISTS Crop(Id INTEGER PRIMARY KEY,"+
                "SongId INTEGER,Page INTEGER,Left INTEGER,Top INTEGER,Right INTEGER,Bottom INTEGER,Rotation INTEGER)");

            db.ExecSQL("CREATE INDEX IF NOT EXISTS crop_song_id_idx ON Crop(SongId)");

            // One song's auto-scroll settings, found by SongId.
            db.ExecSQL("CREATE TABLE IF NOT EXISTS AutoScroll(Id INTEGER PRIMARY KEY,"+
                "SongId INTEGER,Behavior INTEGER,PauseDuration INTEGER,Speed INTEGER,FixedDuration INTEGER,ScrollPercent INTEGER,ScrollOnLoad INTEGER,TimeBeforeScroll INTEGER)");

            db.ExecSQL("CREATE INDEX IF NOT EXISTS auto_scroll_song_id_idx ON AutoScroll(SongId)");

            // AutoStart, CountIn, NumberCount and AutoTurn default to 0 when an insert omits them,
            // while the other settings columns have no default.
            db.ExecSQL("CREATE TABLE IF NOT EXISTS MetronomeSettings(Id INTEGER PRIMARY KEY,"+
                "SongId INTEGER,Sig1 INTEGER,Sig2 INTEGER,Subdivision INTEGER,SoundFX INTEGER,AccentFirst INTEGER,AutoStart INTEGER DEFAULT 0,"+
                "CountIn INTEGER DEFAULT 0,NumberCount INTEGER DEFAULT 0,AutoTurn INTEGER DEFAULT 0)");

            db.ExecSQL("CREATE INDEX IF NOT EXISTS metronome_song_id_idx ON MetronomeSettings(SongId)");

            // This is the only per-page table that also indexes Page, and it does so separately
            // from SongId rather than as a combined index.
            db.ExecSQL("CREATE TABLE IF NOT EXISTS MetronomeBeatsPerPage(Id INTEGER PRIMARY KEY," +
                "SongId INTEGER,Page INTEGER,BeatsPerPage INTEGER)");

            db.ExecSQL("CREATE INDEX IF NOT EXISTS bpp_song_id_idx ON MetronomeBeatsPerPage(SongId)");
            db.ExecSQL("CREATE INDEX IF NOT EXISTS bpp_page_idx ON MetronomeBeatsPerPage(Page)");

            // A song can hold several tempos. TempoIndex is a plain column, so the schema enforces
            // neither order nor uniqueness on it.
            db.ExecSQL("CREATE TABLE IF NOT EXISTS Tempos(Id INTEGER PRIMARY KEY," +
                "SongId INTEGER,Tempo INTEGER,TempoIndex INTEGER)");

            db.ExecSQL("CREATE INDEX IF NOT EXISTS tempo_song_id_idx ON Tempos(SongId)");

            // Inserts that leave out the later columns get APosition and BPosition -1, ABEnabled
            // 0, Volume 0.75 and TempoSpeed 1.0.
            db.ExecSQL("CREATE TABLE IF NOT EXISTS AudioFiles(Id INTEGER PRIMARY KEY,"+
                "SongId INTEGER,Title VARCHAR(255),File VARCHAR(255),FileSource INTEGER,"+
                "StartPos INTEGER,EndPos INTEGER,FileSize INTEGER,LastModified INTEGER,"+
                "APosition INTEGER DEFAULT -1,BPosition INTEGER DEFAULT -1,ABEnabled INTEGER DEFAULT 0,FullDuration INTEGER DEFAULT 0,Volume FLOAT DEFAULT 0.75,"+
                "Artist VARCHAR(255) DEFAULT '',PitchShift INTEGER DEFAULT 0,TempoSpeed FLOAT DEFAULT 1.0,AudioFileHash INTEGER DEFAULT 0)");

            db.ExecSQL("CREATE INDEX IF NOT EXISTS audio_song_id_idx ON AudioFiles(SongId)");

            // Notes is declared VARCHAR(1024). SQLite does not enforce declared lengths, so longer
            // text is stored unchanged.
            db.ExecSQL("CREATE TABLE IF NOT EXISTS SongNotes(Id INTEGER PRIMARY KEY,SongId INTEGER," +
                "ShowNotesOnLoad INTEGER,DisplayTime INTEGER,Notes VARCHAR(1024),TextSize INTEGER DEFAULT 24,Alignment INTEGER DEFAULT 0)");

            db.ExecSQL("CREATE INDEX IF NOT EXISTS song_notes_id_idx ON SongNotes(SongId)");

            // Bookmarks point at a page by PageNum within the song given by SongId.
            db.ExecSQL("CREATE TABLE IF NOT EXISTS Bookmarks(Id INTEGER PRIMARY KEY,"+
                "SongId INTEGER,Name VARCHAR(255),PageNum INTEGER,ShowInLibrary INTEGER,"+
                "DateCreated INTEGER DEFAULT 0,LastModified INTEGER DEFAULT 0)");

            db.ExecSQL("CREATE INDEX IF NOT EXISTS bookmark_song_id_idx ON Bookmarks(SongId)");

            // The song reference column is named Song, not SongId, and no index is created, so
            // lookups by song scan the whole table.
            db.ExecSQL("CREATE TABLE IF NOT EXISTS Recent(Id INTEGER PRIMARY KEY,"+
                "Song INTEGER,RecentType INTEGER DEFAULT 0)");

            // Unlike the other group tables, SortBy has no default here, so an insert that omits
            // it stores NULL. Setlists also keep LastPage and LastIndex.
            db.ExecSQL("CREATE TABLE IF NOT EXISTS Setlists(Id INTEGER PRIMARY KEY,"+
                "Name VARCHAR(255),LastPage INTEGER,LastIndex INTEGER,"+
                "SortBy INTEGER,Ascending INTEGER DEFAULT 1,DateCreated INTEGER DEFAULT 0,LastModified INTEGER DEFAULT 0)");

            // SetlistSong carries no position column, so the schema itself records no order for
            // songs within a setlist.
            db.ExecSQL("CREATE TABLE IF NOT EXISTS SetlistSong(Id INTEGER PRIMARY KEY," +
                       "SetlistId INTEGER,SongId INTEGER)");

            db.ExecSQL("CREATE INDEX IF NOT EXISTS setlist_setlist_id_idx ON SetlistSong(SetlistId)");
            db.ExecSQL("CREATE INDEX IF NOT EXISTS setlist_song_id_idx ON SetlistSong(SongId)");

            // Notes are stored per setlist and song pair, separate from SongNotes, with both ids
            // indexed.
            db.ExecSQL("CREATE TABLE IF NOT EXISTS SetlistSongNotes(Id INTEGER PRIMARY KEY," +
                "SetlistId INTEGER,SongId INTEGER,ShowNotesOnLoad INTEGER,DisplayTime INTEGER,Notes VARCHAR(1024),TextSize INTEGER DEFAULT 24,Alignment INTEGER DEFAULT 0)");

            db.ExecSQL("CREATE INDEX IF NOT EXISTS setlist_notes_id_idx ON SetlistSongNotes(SetlistId)");
            db.ExecSQL("CREATE INDEX IF NOT EXISTS setlist_notes_song_id_idx ON SetlistSongNotes(SongId)");

            // Collections link to songs through CollectionSong.CollectionId.
            db.ExecSQL("CREATE TABLE IF NOT EXISTS Collections(Id INTEGER PRIMARY KEY,"+
                "Name VARCHAR(255),SortBy INTEGER DEFAULT 1,Ascending INTEGER DEFAULT 1,DateCreated INTEGER DEFAULT 0,LastModified INTEGER DEFAULT 0)");

            db.ExecSQL("CREATE TABLE IF NOT EXISTS CollectionSong(Id INTEGER PRIMARY KEY," +
                       "CollectionId INTEGER,SongId INTEGER)");

            db.ExecSQL("CREATE INDEX IF NOT EXISTS col_col_id_idx ON CollectionSong(CollectionId)");
            db.ExecSQL("CREATE INDEX IF NOT EXISTS col_song_id_idx ON CollectionSong(SongId)");

            // Links join a start point and page to an end point and page within one song, and
            // store the zoom values at each end.
            db.ExecSQL("CREATE TABLE IF NOT EXISTS Links(Id INTEGER PRIMARY KEY,"+
                "SongId INTEGER,StartPointX FLOAT,StartPointY FLOAT,EndPointX FLOAT,EndPointY FLOAT,"+
                "StartPage INTEGER,EndPage INTEGER,ZoomXStart FLOAT,ZoomYStart FLOAT,ZoomXEnd FLOAT,ZoomYEnd FLOAT,"+
                "Radius INTEGER,Version INTEGER)");

            db.ExecSQL("CREATE INDEX IF NOT EXISTS links_song_id_idx ON Links(SongId)");

            // Holds the fields common to every annotation. The Draw, Stamp and Textbox tables
            // below refer back to a row here through BaseId, so deleting a base row needs matching
            // deletes in those tables.
            db.ExecSQL("CREATE TABLE IF NOT EXISTS AnnotationsBase(Id INTEGER PRIMARY KEY,"+
                "SongId INTEGER,Page INTEGER,Type INTEGER,Opacity INTEGER,Zoom FLOAT,ZoomY FLOAT,Version INTEGER,"+
                "SourcePageWidth FLOAT,SourcePageHeight FLOAT,Layer INTEGER)");

            db.ExecSQL("CREATE INDEX IF NOT EXISTS ann_song_id_idx ON AnnotationsBase(SongId)");

            // Layers are found by SongId, and Page and LayerIndex are plain columns without an
            // index.
            db.ExecSQL("CREATE TABLE IF NOT EXISTS Layers(Id INTEGER PRIMARY KEY,"+
                "SongId INTEGER,Page INTEGER,LayerIndex INTEGER,Name INTEGER,Visible INTEGER)");
            db.ExecSQL("CREATE INDEX IF NOT EXISTS layers_song_id_idx ON Layers(SongId)");

            // Drawing details for an annotation, joined to AnnotationsBase.Id through the BaseId
            // index.
            db.ExecSQL("CREATE TABLE IF NOT EXISTS DrawAnnotations(Id INTEGER PRIMARY KEY,"+
                "BaseId INTEGER,LineColor INTEGER,FillColor INTEGER,LineWidth FLOAT,DrawMode INTEGER,PenMode INTEGER,"+
                "SmoothMode INTEGER)");

            db.ExecSQL("CREATE INDEX IF NOT EXISTS draw_ann_id_idx ON DrawAnnotations(BaseId)");

            // Stamp details for an annotation, joined through BaseId in the same way.
            db.ExecSQL("CREATE TABLE IF NOT EXISTS StampAnnotations(Id INTEGER PRIMARY KEY,"+
                "BaseId INTEGER,Type INTEGER,Size FLOAT,FilePath VARCHAR(255),Color INTEGER,Font INTEGER,Symbol VARCHAR(255))");

            db.ExecSQL("CREATE INDEX IF NOT EXISTS stamp_ann_id_idx ON StampAnnotations(BaseId)");

            // Text box details for an annotation, joined through BaseId.
            db.ExecSQL("CREATE TABLE IF NOT EXISTS TextboxAnnotations(Id INTEGER PRIMARY KEY,"+
                "BaseId INTEGER,TextColor INTEGER,Text VARCHAR(255),FontFamily INTEGER,FontSize FLOAT,FontStyle INTEGER,"+
                "FillColor INTEGER,BorderColor INTEGER,TextAlign INTEGER,HasBorder INTEGER,"+
                "BorderWidth FLOAT,AutoSize INTEGER,LineSpacing FLOAT)");

            db.ExecSQL("CREATE INDEX IF NOT EXISTS tb_ann_id_idx ON TextboxAnnotations(BaseId)");

            // Point data is stored as a BLOB next to a separate Count column, and is found by
            // AnnotationId.
            db.ExecSQL("CREATE TABLE IF NOT EXISTS AnnotationPoints(Id INTEGER PRIMARY KEY,AnnotationId INTEGER,Points BLOB,Count INTEGER)");

            db.ExecSQL("CREATE INDEX IF NOT EXISTS ann_ann_id_idx ON AnnotationPoints(AnnotationId)");


            // A row carries both FileId and SongId, but only SongId is indexed, so lookups by file
            // scan the table.
            db.ExecSQL("CREATE TABLE IF NOT EXISTS TextDisplaySettings(Id INTEGER PRIMARY KEY,"+
                "FileId INTEGER,SongId INTEGER,FontFamily INTEGER,TitleSize INTEGER,MetaSize INTEGER,"+
                "LyricsSize INTEGER,ChordsSize INTEGER,LineSpacing FLOAT,ChordHighlight INTEGER,ChordColor INTEGER,"+
                "ChordStyle INTEGER,Transpose INTEGER,TransposeKey INTEGER,Capo INTEGER,NumberChords INTEGER,"+
                "ShowTitle INTEGER,ShowMeta INTEGER,ShowLyrics INTEGER,ShowChords INTEGER,EnableTranpose INTEGER,"+
                "EnableCapo INTEGER,ShowTabs INTEGER,Structure VARCHAR(255),Key INTEGER,Encoding INTEGER,TabSize INTEGER,"+
                "ChorusSize INTEGER,RTL INTEGER,UseSharps INTEGER DEFAULT 0)");

            db.ExecSQL("CREATE INDEX IF NOT EXISTS text_display_id_idx ON TextDisplaySettings(SongId)");

            // A song's MIDI commands. The SendMSB, SendLSB and SendValue flags default to 1, and
            // the port and label columns default to ''.
            db.ExecSQL("CREATE TABLE IF NOT EXISTS MIDI(Id INTEGER PRIMARY KEY,"+
                "SongId INTEGER,CommandType INTEGER,Cable INTEGER,Channel INTEGER,MSB INTEGER,LSB INTEGER,"+
                "Value INTEGER,CustomField INTEGER,SendOnLoad INTEGER,LoadOnRecv INTEGER,"+
                "SendMSB INTEGER DEFAULT 1,SendLSB INTEGER DEFAULT 1,SendValue INTEGER DEFAULT 1,"+
                "InputPort VARCHAR(255) DEFAULT '',OutputPort VARCHAR(255) DEFAULT '',"+
                "Label VARCHAR(255) DEFAULT '')");

            db.ExecSQL("CREATE INDEX IF NOT EXISTS midi_song_id_idx ON MIDI(SongId)");

            // Sysex payloads attach to a MIDI row through MidiId, which is the only column
            // indexed. Removing a MIDI row therefore needs a matching delete here.
            db.ExecSQL("CREATE TABLE IF NOT EXISTS MidiSysex(Id INTEGER PRIMARY KEY,"+
                "MidiId INTEGER,SongId INTEGER,SysexBytes BLOB)");

            db.ExecSQL("CREATE INDEX IF NOT EXISTS midi_sysex_midi_id_idx ON MidiSysex(MidiId)");

            // BatchMIDI rows are grouped under a ParentId and indexed both by that and by SongId.
            // Unlike MIDI, they have no port columns.
            db.ExecSQL("CREATE TABLE IF NOT EXISTS BatchMIDI(Id INTEGER PRIMARY KEY,"+
                "ParentId INTEGER,SongId INTEGER,CommandType INTEGER,Cable INTEGER,Channel INTEGER,MSB INTEGER,LSB INTEGER,"+
                "Value INTEGER,CustomField INTEGER,SendMSB INTEGER DEFAULT 1,SendLSB INTEGER DEFAULT 1,SendValue INTEGER DEFAULT 1,"+
                "Label VARCHAR(255) DEFAULT '')");

            db.ExecSQL("CREATE INDEX IF NOT EXISTS batch_midi_song_id_idx ON BatchMIDI(SongId)");
            db.ExecSQL("CREATE INDEX IF NOT EXISTS batch_midi_parent_id_idx ON BatchMIDI(ParentId)");

            // Sysex payloads for BatchMIDI rows, joined through MidiId in the same way as
            // MidiSysex.
            db.ExecSQL("CREATE TABLE IF NOT EXISTS BatchMidiSysex(Id INTEGER PRIMARY KEY,"+
                "MidiId INTEGER,SongId INTEGER,SysexBytes BLOB)");

            db.ExecSQL("CREATE INDEX IF NOT EXISTS batch_midi_sysex_midi_id_idx ON BatchMidiSysex(MidiId)");

            // Smart Buttons with MIDI support
            db.ExecSQL("CREATE TABLE IF NOT EXISTS SmartButtons(Id INTEGER PRIMARY KEY,"+
                "SongId INTEGER,Label VARCHAR(255),Page INTEGER,Action INTEGER,Value INTEGER,Value2 INTEGER,"+
                "XPos FLOAT,YPos FLOAT,ZoomX FLOAT,ZoomY FLOAT,File VARCHAR(255),Size INTEGER,Version INTEGER)");

            db.ExecSQL("CREATE INDEX IF NOT EXISTS smart_buttons_song_id_idx ON SmartButtons(SongId)");

            // Commands attached to a smart button through ButtonId. Like MIDI they have an
            // OutputPort, but no InputPort.
            db.ExecSQL("CREATE TABLE IF NOT EXISTS SmartButtonMIDI(Id INTEGER PRIMARY KEY,"+
                "ButtonId INTEGER,SongId INTEGER,CommandType INTEGER,Cable INTEGER,Channel INTEGER,MSB INTEGER,LSB INTEGER,Value INTEGER,CustomField INTEGER,"+
                "SendMSB INTEGER DEFAULT 1,SendLSB INTEGER DEFAULT 1,SendValue INTEGER DEFAULT 1,"+
                "OutputPort VARCHAR(255) DEFAULT '',Label VARCHAR(255) DEFAULT '')");

            db.ExecSQL("CREATE INDEX IF NOT EXISTS smart_midi_button_id_idx ON SmartButtonMIDI(ButtonId)");

            // Sysex payloads for SmartButtonMIDI rows, joined through MidiId.
            db.ExecSQL("CREATE TABLE IF NOT EXISTS SmartMidiSysex(Id INTEGER PRIMARY KEY,"+
                "MidiId INTEGER,SongId INTEGER,SysexBytes BLOB)");

            db.ExecSQL("CREATE INDEX IF NOT EXISTS smart_midi_sysex_midi_id_idx ON SmartMidiSysex(MidiId)");


            // MidiAction holds only an Action text column. The BatchMidiAction commands below are
            // grouped by ParentId.
            db.ExecSQL("CREATE TABLE IF NOT EXISTS MidiAction(Id INTEGER PRIMARY KEY,"+
                "Action VARCHAR(255))");

            // BatchMidiAction has InputPort and no OutputPort, and no SongId, so these commands
            // are not tied to a song.
            db.ExecSQL("CREATE TABLE IF NOT EXISTS BatchMidiAction(Id INTEGER PRIMARY KEY,"+
                "ParentId INTEGER,CommandType INTEGER,Cable INTEGER,Channel INTEGER,MSB INTEGER,LSB INTEGER,"+
                "Value INTEGER,CustomField INTEGER,SendMSB INTEGER DEFAULT 1,SendLSB INTEGER DEFAULT 1,SendValue INTEGER DEFAULT 1,"+
                "InputPort VARCHAR(255) DEFAULT '',Label VARCHAR(255) DEFAULT '')");

            db.ExecSQL("CREATE INDEX IF NOT EXISTS midi_action_commands_parent_id_idx ON BatchMidiAction(ParentId)");

            // This is the only sysex table without a SongId column, matching its song-less parent
            // table.
            db.ExecSQL("CREATE TABLE IF NOT EXISTS MidiActionSysex(Id INTEGER PRIMARY KEY,"+
                "MidiId INTEGER,SysexBytes BLOB)");

            db.ExecSQL("CREATE INDEX IF NOT EXISTS midi_action_sysex_midi_id_idx ON MidiActionSysex(MidiId)");

            // Marking the transaction successful before ending it is what makes EndTransaction
            // commit instead of rolling back. When the caller owns the transaction, both steps are
            // left to the caller.
            if (startedTransaction)
            {
                db.SetTransactionSuccessful();
                db.EndTransaction();
            }
        }
    }
}
