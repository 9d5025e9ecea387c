using System;
using System.Collections.Generic;
using System.Linq;
using SelbeVel;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The library search of the group tabs (FilterManager) and the group inputs of the import
    /// dialogs (GroupListManager, MultiInputBox, GroupAddList), over a LibraryDataManager on a
    /// SQLite file in the tests' temp home (TestHome). The search box, the "search by" combo box
    /// and the AutoCompleteMultiInputBox controls are WPF and are not driven here: the tests set
    /// what they would set (FilterManager.SearchText/SearchField, the typed names of a
    /// MultiInputBox made without a control).
    /// </summary>
    public class FilterTests
    {
        private static Song AddSong(LibraryDataManager ldm, string title, GroupAddList groups, string keywords = "")
        {
            Song song = new Song();
            song.Title = title;
            song.Keywords = keywords;
            Song added = ldm.AddSong(groups.Albums, groups.Artists, groups.Genres, groups.SourceTypes, groups.Composers,
                                     groups.CustomGroups, new List<SongFile>(), new List<AudioFile>(), new List<PageInfo>(),
                                     groups.Keys, groups.Signatures, groups.Years, groups.Collections, song);
            Assert.NotNull(added);
            return added;
        }

        private static List<string> Titles(List<Song> songs)
        {
            return songs.Select(s => s.Title).OrderBy(t => t, StringComparer.Ordinal).ToList();
        }

        private class CountingListener : FilterManager.FilterListener
        {
            public int Calls;

            public void FilterList()
            {
                Calls++;
            }
        }

        [Fact]
        public void LibraryIsFilteredBySearchTextInTheChosenField()
        {
            string path;
            LibraryDataManager ldm = TestHome.NewLibrary(out path);
            Artist bach = ldm.AddNewArtist("Johann Sebastian Bach");
            Artist davis = ldm.AddNewArtist("Miles Davis");
            Album kindOfBlue = ldm.AddNewAlbum("Kind of Blue");

            GroupAddList bachGroups = new GroupAddList();
            bachGroups.Artists.Add(bach);
            GroupAddList davisGroups = new GroupAddList();
            davisGroups.Artists.Add(davis);
            GroupAddList albumGroups = new GroupAddList();
            albumGroups.Artists.Add(davis);
            albumGroups.Albums.Add(kindOfBlue);

            AddSong(ldm, "Air on the G String", bachGroups);
            AddSong(ldm, "So What", davisGroups, "modal");
            AddSong(ldm, "Blue in Green", albumGroups);
            Assert.Equal(3, ldm.Songs.Count);

            FilterManager filter = new FilterManager();
            CountingListener listener = new CountingListener();
            filter.Listener = listener;

            // Nothing typed: the whole library comes back.
            Assert.Equal(3, filter.FilterSongs(ldm.Songs, false, false).Count);

            // The artist field, case ignored.
            filter.SearchText = "davis";
            filter.SearchField = FilterManager.SEARCH_ARTISTS;
            Assert.Equal(new List<string> { "Blue in Green", "So What" }, Titles(filter.FilterSongs(ldm.Songs, false, false)));

            // The same text in the title field finds nothing.
            filter.SearchField = FilterManager.SEARCH_TITLE;
            Assert.Empty(filter.FilterSongs(ldm.Songs, false, false));

            // Every word must be found in the field.
            filter.SearchText = "air string";
            Assert.Equal(new List<string> { "Air on the G String" }, Titles(filter.FilterSongs(ldm.Songs, false, false)));

            filter.SearchText = "blue kind";
            filter.SearchField = FilterManager.SEARCH_ALBUMS;
            Assert.Equal(new List<string> { "Blue in Green" }, Titles(filter.FilterSongs(ldm.Songs, false, false)));

            // The two switches: ignore the search text, or look in every field.
            Assert.Equal(3, filter.FilterSongs(ldm.Songs, true, false).Count);
            filter.SearchText = "modal";
            filter.SearchField = FilterManager.SEARCH_TITLE;
            Assert.Empty(filter.FilterSongs(ldm.Songs, false, false));
            Assert.Equal(new List<string> { "So What" }, Titles(filter.FilterSongs(ldm.Songs, false, true)));

            // The library list itself is left as it was.
            Assert.Equal(3, ldm.Songs.Count);

            // Resetting the filter tells the listener once and brings every song back.
            filter.UpdateControls(true);
            Assert.Equal(1, listener.Calls);
            Assert.Equal("", filter.SearchText);
            Assert.Equal(3, filter.FilterSongs(ldm.Songs, false, false).Count);
            filter.UpdateControls(true);
            Assert.Equal(1, listener.Calls);
            ldm.CloseDB();
        }

        private static GroupListManager NewManager(LibraryDataManager ldm, List<SongGroup> created)
        {
            // As ImportDialog and BatchImportDialog set it up, with inputs that have no control.
            GroupListManager manager = new GroupListManager(ldm, group => created.Add(group));
            manager.InputBoxArtists = new MultiInputBox();
            manager.InputBoxComposers = new MultiInputBox();
            manager.InputBoxAlbums = new MultiInputBox();
            manager.InputBoxGenres = new MultiInputBox();
            manager.InputBoxSourceTypes = new MultiInputBox();
            manager.InputBoxKeys = new MultiInputBox();
            manager.InputBoxSignatures = new MultiInputBox();
            manager.InputBoxCustomGroups = new MultiInputBox();
            manager.InputBoxSetlists = new MultiInputBox();
            manager.InputBoxCollections = new MultiInputBox();
            manager.InputBoxYears = new MultiInputBox();
            manager.SetupGroupViews();
            return manager;
        }

        [Fact]
        public void TypedGroupNamesBecomeGroupsAndTheSongIsAddedToThem()
        {
            string path;
            LibraryDataManager ldm = TestHome.NewLibrary(out path);
            Artist bach = ldm.AddNewArtist("Johann Sebastian Bach");
            int artistCount = ldm.Artists.Count;
            int genreCount = ldm.Genres.Count;
            List<SongGroup> created = new List<SongGroup>();

            GroupListManager manager = NewManager(ldm, created);
            manager.InputBoxArtists.AddValue("Johann Sebastian Bach");
            manager.InputBoxGenres.AddValue("Baroque Chamber");

            // The dialog's OK: generate the groups, then hand them to its GroupAddList.
            manager.GenerateItems();
            GroupAddList groups = new GroupAddList();
            groups.SetGroups(manager);

            // The existing artist is reused, the new genre is created and reported once.
            Assert.Same(bach, Assert.Single(groups.Artists));
            Genre genre = Assert.Single(groups.Genres);
            Assert.Equal("Baroque Chamber", genre.ToString());
            Assert.Equal(new List<SongGroup> { genre }, created);
            Assert.Equal(artistCount, ldm.Artists.Count);
            Assert.Equal(genreCount + 1, ldm.Genres.Count);
            Assert.Contains(genre, ldm.Genres);
            Assert.Empty(groups.Albums);
            Assert.Empty(groups.Setlists);

            // Generating again (or a name typed in another case) creates nothing more.
            manager.GenerateItems();
            Assert.Same(genre, Assert.Single(manager.Genres));
            GroupListManager other = NewManager(ldm, created);
            other.InputBoxArtists.AddValue("johann sebastian bach");
            other.InputBoxGenres.AddValue("Baroque Chamber");
            other.GenerateItems();
            Assert.Same(bach, Assert.Single(other.Artists));
            Assert.Same(genre, Assert.Single(other.Genres));
            Assert.Single(created);
            Assert.Equal(genreCount + 1, ldm.Genres.Count);

            // The song is added with the dialog's groups, as BatchImportDialog.AddSongToDatabase does.
            GroupAddList list = new GroupAddList();
            list.Add(groups);
            Song song = AddSong(ldm, "Air on the G String", list);
            Assert.Contains(song, bach.Songs);
            Assert.Contains(song, genre.Songs);
            Assert.Contains(bach, song.Artists);
            Assert.Contains(genre, song.Genres);

            // And it is so in the database file: read back, the song is in both groups, and the
            // artist and the genre are there once each.
            LibraryDataManager reread = TestHome.Reload(ldm, path);
            Song readSong = Assert.Single(reread.Songs);
            Assert.Equal("Air on the G String", readSong.Title);
            Artist readArtist = Assert.Single(reread.Artists, a => a.ToString() == "Johann Sebastian Bach");
            Genre readGenre = Assert.Single(reread.Genres, g => g.ToString() == "Baroque Chamber");
            Assert.Contains(readSong, readArtist.Songs);
            Assert.Contains(readSong, readGenre.Songs);
            Assert.Equal(artistCount, reread.Artists.Count);
            Assert.Equal(genreCount + 1, reread.Genres.Count);
            reread.CloseDB();
        }
    }
}
