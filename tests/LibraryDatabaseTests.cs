/*
 * Runs the library database through the same calls the app makes: create, load, add songs with
 * groups, update, delete, reload and upgrade. TestHome sets HOME and XDG_CONFIG_HOME in its static
 * constructor and offers helpers that open a database file, reopen it, and add a song with groups
 * found or created by name. Tests run one at a time because environment variables and static
 * settings such as LibraryConfig, TextConfig and MobileSheetsCommonApp.Instance are shared by the
 * whole process. Most tests reload from disk to prove a change was really written, and
 * CacheCommands is turned on again after each reload to inspect the SQL commands queued for the
 * tablet.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using SelbeVel;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Points the user's application data at a fresh temp folder, so the library database and the
    /// preference files of a test run never touch the real ones.
    /// </summary>
    public static class TestHome
    {
        /// <summary>
        /// One folder per test process, named by a new GUID, so parallel or repeated runs never
        /// share files.
        /// </summary>
        public static readonly string Folder = Path.Combine(Path.GetTempPath(), "msc-tests-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// Runs once, the first time any TestHome member is touched, before any test uses a
        /// database path or config file.
        /// </summary>
        static TestHome()
        {
            Directory.CreateDirectory(Folder);
            // Both variables are set before any library code reads the user's folders.
            Environment.SetEnvironmentVariable("HOME", Folder);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Folder, ".config"));
            // The tablet's settings name its storage folder before its library arrives.
            StorageConfig.StorageDir = "/storage/emulated/0/MobileSheets/";
        }

        /// <summary>
        /// Points the app's library at a new database file and returns its path.
        /// </summary>
        public static string NewAppDatabase()
        {
            // A new file name on each call, so every app-level test starts from an empty library.
            DatabaseManager.DatabaseFileName = Guid.NewGuid().ToString("N") + ".db";
            return DatabaseManager.GetDatabasePath();
        }

        /// <summary>
        /// Loads the app's library as MainWindow does when a tablet's database arrives.
        /// </summary>
        public static LibraryDataManager LoadThroughApp(DatabaseManager.ProgressListener listener, ManualResetEventSlim finished)
        {
            // Loading runs off the calling thread. The wait blocks until the listener's
            // LoadingFinished fires and fails the test after 30 seconds instead of hanging.
            MobileSheetsCommonApp.Instance.LoadDatabase(listener);
            Assert.True(finished.Wait(30000));
            return MobileSheetsCommonApp.Instance.Ldm;
        }

        /// <summary>
        /// A library on its own database file, created at the current version and loaded.
        /// </summary>
        public static LibraryDataManager NewLibrary(out string path)
        {
            path = Path.Combine(Folder, Guid.NewGuid().ToString("N") + ".db");
            return Open(path);
        }

        public static LibraryDataManager Open(string path)
        {
            // Built at the tablet version with no listener. Both asserts stop the test at once if
            // opening or populating fails.
            var ldm = new LibraryDataManager(TabletConfig.TabletVersion, null);
            Assert.True(ldm.OpenOrCreateDatabase(path));
            Assert.True(ldm.PopulateLibraryObjects(false));
            return ldm;
        }

        public static LibraryDataManager Reload(LibraryDataManager ldm, string path)
        {
            // The old manager is closed before the same file is opened again. The manager returned
            // is new, so settings such as CacheCommands start over.
            ldm.CloseDB();
            return Open(path);
        }

        public static Song NewSong(string title, int pages)
        {
            var song = new Song();
            song.Title = title;
            // The path is the storage folder plus title plus ".pdf", with page range "1-N" for N
            // pages.
            song.AddFile(new SongFile(StorageConfig.StorageDir + title + ".pdf", 1, FilePath.FILE_TYPE_PDF, "1-" + pages, 1000, 0, pages, 7), false);
            return song;
        }

        /// <summary>
        /// Adds the song with the named groups the way the song editor does: groups are found or
        /// created by name, then the song is written with them.
        /// </summary>
        public static Song Add(LibraryDataManager ldm, Song song, string[] artists, string[] genres,
            string[] collections)
        {
            // Groups the song has no use for are passed as empty lists. Artists, genres and
            // collections are found or created by name first.
            return ldm.AddSong(new List<Album>(),
                ldm.FindOrCreateGroups<Artist>(artists.ToList(), SongGroup.GROUP_TYPE_ARTISTS, true),
                ldm.FindOrCreateGroups<Genre>(genres.ToList(), SongGroup.GROUP_TYPE_GENRES, true),
                new List<SourceType>(), new List<Composer>(), new List<CustomGroup>(),
                song.Files, song.AudioFiles, song.Pages, new List<Key>(), new List<Signature>(), new List<Year>(),
                ldm.FindOrCreateGroups<Collection>(collections.ToList(), SongGroup.GROUP_TYPE_COLLECTIONS, true), song);
        }
    }

    public class LibraryDatabaseTests
    {
        public class Listener : DatabaseManager.ProgressListener
        {
            /// <summary>
            /// Set from LoadingFinished. LoadThroughApp waits on it.
            /// </summary>
            public readonly ManualResetEventSlim Finished = new ManualResetEventSlim();
            public bool Created;
            public void CreateStarted() { }
            public void CreateFinished(bool successful) { Created = successful; }
            public void UpgradeStarted() { }
            public void UpgradeFinished(bool successful) { }
            public void LoadingSongs() { }
            public void LoadingFinished() { Finished.Set(); }
        }

        [Fact]
        public void NewLibraryIsCreatedAtCurrentVersionAndLoadedThroughTheApp()
        {
            string path = TestHome.NewAppDatabase();
            var listener = new Listener();

            var ldm = TestHome.LoadThroughApp(listener, listener.Finished);

            Assert.True(System.IO.File.Exists(path));
            Assert.Equal(DatabaseManager.DB_VERSION, ldm.GetDatabase().GetVersion());
            Assert.Empty(ldm.Songs);
            Assert.NotNull(MobileSheetsCommonApp.Instance.FilterManager);
            ldm.CloseDB();
        }

        [Fact]
        public void SongIsAddedFoundUpdatedAndDeletedWithItsChangesQueuedForTheTablet()
        {
            var ldm = TestHome.NewLibrary(out string path);
            // The Companion queues every write for the tablet once a tablet's library is loaded.
            ldm.CacheCommands = true;
            ldm.AddNewArtist("Ella Fitzgerald");

            Song blueMoon = TestHome.NewSong("Blue Moon", 3);
            blueMoon.AddBookmark(new Bookmark(-1, "Chorus", 1, 1, blueMoon));
            Song song = TestHome.Add(ldm, blueMoon, new[] { "Ella Fitzgerald" },
                new[] { "Swing" }, new[] { "Standards" });
            Setlist setlist = ldm.AddSetlist("Friday");
            Assert.True(ldm.AddSongToGroup(setlist, song));

            Assert.NotNull(song);
            // The bookmark manager lists the new song's bookmarks from its list.
            Assert.Equal(new[] { "Chorus" }, song.Bookmarks.Select(b => b.Name));
            Assert.Single(ldm.Artists.Where(a => a.GetNonSortableValue() == "Ella Fitzgerald"));
            var cmds = ldm.GetDatabase().CachedCommands;
            // Single fails if the song insert was queued zero times or more than once.
            var songInsert = cmds.Single(c => c.Table == "Songs" && c.CommandType == CachedSqlCommand.SqlType.Insert);
            Assert.Equal("Blue Moon", songInsert.Values[songInsert.Keys.IndexOf("Title")]);
            // The queued insert's id must match the song's id, so the tablet can apply it to the
            // same row.
            Assert.Equal(song.Id, (int)songInsert.InsertedId);
            Assert.Contains(cmds, c => c.Table == "SetlistSong" && c.CommandType == CachedSqlCommand.SqlType.Insert);

            ldm = TestHome.Reload(ldm, path);
            Song found = ldm.GetSong(song.Id);
            Assert.Equal("Blue Moon", found.Title);
            ldm.InitializeSong(found, false);
            Assert.Equal(3, found.TotalPages);
            Assert.Equal(StorageConfig.StorageDir + "Blue Moon.pdf", found.Files[0].AndroidPath);
            // The table holds the path with the storage folder removed. AndroidPath above shows it
            // put back on read.
            Assert.Equal("Blue Moon.pdf", ldm.GetDatabase().ExecuteScalar("SELECT Path FROM Files"));
            Assert.Equal(new[] { "Ella Fitzgerald" }, found.Artists.Select(a => a.GetNonSortableValue()));
            Assert.Equal(new[] { "Swing" }, found.Genres.Select(g => g.GetNonSortableValue()));
            Assert.Equal(new[] { "Standards" }, found.Collections.Select(c => c.GetNonSortableValue()));
            // The setlist holds the same Song instance that GetSong returns, not a separate copy.
            Assert.Same(found, ldm.Setlists.Single(s => s.Name == "Friday").Songs.Single());

            // Reload gave a new manager, so caching is turned on again.
            ldm.CacheCommands = true;
            var original = new Song();
            // A snapshot taken before the edit. UpdateSong receives both versions.
            original.Clone(found, false);
            found.Title = "Blue Moon (Live)";
            found.Rating = 4;
            Assert.True(ldm.UpdateSong(found, original, found.Albums.ToList(), found.Artists.ToList(),
                found.Genres.ToList(), found.Composers.ToList(), found.CustomGroups.ToList(), found.Keys.ToList(),
                found.Signatures.ToList(), found.SourceTypes.ToList(), found.Years.ToList(), found.Collections.ToList(), false));
            var update = ldm.GetDatabase().CachedCommands.Single(c => c.Table == "Songs" && c.CommandType == CachedSqlCommand.SqlType.Update);
            Assert.Equal("Blue Moon (Live)", update.Values[update.Keys.IndexOf("Title")]);
            // The update is limited to this song's id, passed as a string.
            Assert.Equal(new[] { found.Id.ToString() }, update.WhereArgs);

            ldm = TestHome.Reload(ldm, path);
            Assert.Equal("Blue Moon (Live)", ldm.GetSong(song.Id).Title);
            Assert.Equal(4, ldm.GetSong(song.Id).Rating);

            ldm.CacheCommands = true;
            Assert.True(ldm.RemoveSong(ldm.GetSong(song.Id), false, false, false));
            Assert.Contains(ldm.GetDatabase().CachedCommands, c => c.Table == "Songs" && c.CommandType == CachedSqlCommand.SqlType.Delete
                && c.WhereArgs.Contains(song.Id.ToString()));
            ldm = TestHome.Reload(ldm, path);
            Assert.Null(ldm.GetSong(song.Id));
            // Deleting the song also removed its setlist link.
            Assert.Empty(ldm.Setlists.Single(s => s.Name == "Friday").Songs);
            ldm.CloseDB();
        }

        [Fact]
        public void GroupAndSetlistSongsComeBackInTheirSortOrder()
        {
            // Written to the app's database path directly, then closed, so the app's own load
            // below reads these songs.
            string path = TestHome.NewAppDatabase();
            var ldm = TestHome.Open(path);
            Setlist setlist = ldm.AddSetlist("Gig");
            foreach (string title in new[] { "The Zebra", "Autumn Leaves", "Mango" })
            {
                Song s = TestHome.Add(ldm, TestHome.NewSong(title, 1), new[] { "Band" }, new string[0], new string[0]);
                ldm.AddSongToGroup(setlist, s);
            }
            ldm.CloseDB();
            // Set before the app loads, so the songs' sort keys are built with these words.
            LibraryConfig.EnableSortIgnore = true;
            // The words LibraryConfig makes of the default "The, A, An".
            LibraryConfig.SortIgnoreWords = new List<string> { "The", "A", "An" };
            var listener = new Listener();
            ldm = TestHome.LoadThroughApp(listener, listener.Finished);
            var formatter = MobileSheetsCommonApp.Instance.TitleFormatter;

            Assert.Equal("Zebra", ldm.Songs.Single(s => s.Title == "The Zebra").GetSortableValue());
            Assert.Equal("Autumn Leaves", ldm.Songs.Single(s => s.Title == "Autumn Leaves").GetSortableValue());
            Artist band = ldm.Artists.Single(a => a.GetNonSortableValue() == "Band");
            // Group lists sort by sort key: "The Zebra" sorts as "Zebra" and ends up last.
            Assert.Equal(new[] { "Autumn Leaves", "Mango", "The Zebra" }, band.GetSongListCopy(formatter).Select(s => s.Title));

            Setlist gig = ldm.Setlists.Single(s => s.Name == "Gig");
            // A setlist keeps the order in which songs were added.
            Assert.Equal(new[] { "The Zebra", "Autumn Leaves", "Mango" }, gig.GetSongListCopy(formatter).Select(s => s.Title));

            // A song added in this session has its sort key at once.
            Song added = TestHome.Add(ldm, TestHome.NewSong("A Night in Tunisia", 1), new string[0], new string[0], new string[0]);
            // "A" is an ignore word, so it is dropped from the sort key.
            Assert.Equal("Night in Tunisia", added.GetSortableValue());
            ldm.CloseDB();
        }

        [Fact]
        public void OlderDatabaseIsUpgradedWithItsSongsKept()
        {
            var ldm = TestHome.NewLibrary(out string path);
            Song song = TestHome.Add(ldm, TestHome.NewSong("Old Song", 2), new[] { "Someone" }, new string[0], new string[0]);
            ldm.CloseDB();

            // Version 58 had no file hashes: the step to 60 adds both columns.
            using (var conn = new System.Data.SQLite.SQLiteConnection("Data Source=" + path))
            {
                conn.Open();
                // Version 58 had no file hash columns, so both columns are dropped and
                // user_version is set back to 58.
                foreach (string sql in new[] { "ALTER TABLE Files DROP COLUMN FileHash",
                    "ALTER TABLE AudioFiles DROP COLUMN AudioFileHash", "PRAGMA user_version=58" })
                {
                    new System.Data.SQLite.SQLiteCommand(sql, conn).ExecuteNonQuery();
                }
            }

            var upgraded = TestHome.Open(path);

            Assert.Equal(DatabaseManager.DB_VERSION, upgraded.GetDatabase().GetVersion());
            // The column added by the upgrade reads back as 0 for the old row.
            Assert.Equal(0L, upgraded.GetDatabase().ExecuteScalar("SELECT FileHash FROM Files"));
            Assert.Equal("Old Song", upgraded.GetSong(song.Id).Title);
            upgraded.CloseDB();
        }

        [Fact]
        public void SongAddedToCollectionsThenSavedAndDeletedKeepsOneLinkRowEachThenNone()
        {
            var ldm = TestHome.NewLibrary(out _);
            Song song = TestHome.Add(ldm, TestHome.NewSong("Autumn Leaves", 2), new string[0], new string[0], new string[0]);
            // The library list's "Add to collection" and a group tab both go through AddSongToGroup.
            Collection standards = ldm.AddCollection("Standards");
            Assert.True(ldm.AddSongToGroup(standards, song));
            // GroupControl's "Copy group".
            Assert.True(ldm.AddSongsToGroup(ldm.AddCollection("Standards Copy"), standards.Songs));

            // The song editor's save: a copy of the song, the groups read from the database, then the
            // original takes the saved copy.
            var edited = new Song();
            edited.Clone(song, false);
            Assert.True(ldm.UpdateSong(edited, song, ldm.GetAlbumsForSong(song), ldm.GetArtistsForSong(song),
                ldm.GetGenresForSong(song), ldm.GetComposersForSong(song), ldm.GetCustomGroupsForSong(song),
                ldm.GetKeysForSong(song), ldm.GetSignaturesForSong(song), ldm.GetSourceTypesForSong(song),
                ldm.GetYearsForSong(song), ldm.GetCollectionsForSong(song), false));
            song.Clone(edited, false);
            // Two rows, one for each collection. The save went through UpdateSong with the
            // collections it already had and added no duplicate links.
            Assert.Equal(2L, ldm.GetDatabase().ExecuteScalar("SELECT COUNT(*) FROM CollectionSong"));

            Assert.True(ldm.RemoveSong(song, false, false, false));
            // Removing the song deletes its links in both collections.
            Assert.Equal(0L, ldm.GetDatabase().ExecuteScalar("SELECT COUNT(*) FROM CollectionSong"));
            ldm.CloseDB();
        }

        [Fact]
        public void ClearSongsEmptiesASetlistWhoseNotesWereNeverRead()
        {
            var ldm = TestHome.NewLibrary(out string path);
            Setlist setlist = ldm.AddSetlist("Sunday");
            ldm.AddSongToGroup(setlist, TestHome.Add(ldm, TestHome.NewSong("Misty", 1), new string[0], new string[0], new string[0]));

            // GroupControl's "Clear Songs" on a setlist.
            Assert.True(ldm.ClearSetlistSongNotes(setlist, true));
            setlist.Songs.Clear();
            // Writes the now-empty song list to the database. The reload shows the result.
            Assert.True(ldm.UpdateGroupSongs(setlist));

            ldm = TestHome.Reload(ldm, path);
            Assert.Empty(ldm.Setlists.Single(s => s.Name == "Sunday").Songs);
            ldm.CloseDB();
        }

        [Fact]
        public void ACopiedMetronomeChangesItsOwnTemposOnly()
        {
            MetronomeSettings source = new MetronomeSettings();
            MetronomeSettings copy = source.Clone();
            copy.Tempos.Add(120);
            // The copy's added 120 does not reach the source, which keeps only the 10 seeded by
            // its constructor.
            Assert.Equal(new[] { 10 }, source.Tempos);
        }
    }
}
