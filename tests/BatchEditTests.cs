using System.Collections.Generic;
using System.Linq;
using MobileSheetsCompanion;
using SelbeVel;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The Companion's batch edit (GroupControl's "Edit songs" → BatchEditDialog): the dialog's OK
    /// hands the checked values to BatchEditChanges, which writes them into every selected song of
    /// a LibraryDataManager on a SQLite file in a temp folder. The dialog itself is WPF and is not
    /// run: the test sets what its OK sets (the checked fields, and the group inputs of the checked
    /// kinds as MultiInputBoxes without a control, so GroupListManager turns them into groups).
    /// </summary>
    public class BatchEditTests
    {
        [Fact]
        public void CheckedFieldAndGroupsAreSetOnEverySongAndTheRestIsKept()
        {
            var ldm = TestHome.NewLibrary(out string path);
            var ids = new List<int>();
            foreach (string title in new[] { "Blue Moon", "Summertime", "Misty" })
            {
                Song song = TestHome.NewSong(title, 3);
                song.Keywords = "ballad";
                song.Custom = "old custom";
                song.Custom2 = "second " + title;
                song.Rating = 2;
                song.Difficulty = 1;
                song = TestHome.Add(ldm, song, new[] { "Ella Fitzgerald" }, new[] { "Swing" }, new[] { "Standards" });
                ids.Add(song.Id);
            }
            Song other = TestHome.Add(ldm, TestHome.NewSong("Other", 1), new[] { "Louis Armstrong" }, new[] { "Swing" },
                new string[0]);
            ldm.AddSongToGroup(ldm.AddSetlist("Friday"), ldm.GetSong(ids[0]));

            // As after the tablet's library arrives: songs not yet read in full, and every write
            // queued for the tablet.
            ldm = TestHome.Reload(ldm, path);
            ldm.CacheCommands = true;
            List<Song> selected = ids.Select(id => ldm.GetSong(id)).ToList();

            // The dialog's OK with Rating, Custom, Genres and Setlists checked: the inputs of the
            // unchecked kinds are dropped before the groups are generated.
            var manager = new GroupListManager(ldm, null);
            manager.InputBoxGenres = new MultiInputBox();
            manager.InputBoxSetlists = new MultiInputBox();
            manager.SetupGroupViews();
            manager.InputBoxGenres.AddValue("Swing");
            manager.InputBoxGenres.AddValue("Late Night");
            manager.InputBoxSetlists.AddValue("Sunday");
            manager.GenerateItems();
            var groups = new GroupAddList();
            groups.SetGroups(manager);

            var changes = new BatchEditChanges();
            changes.SetRating = true;
            changes.Rating = 5;
            changes.SetCustom = true;
            changes.Custom = "Batch";
            // Values of unchecked fields are ignored.
            changes.Keywords = "ignored";
            changes.Difficulty = 7;
            changes.GroupTypes.Add(SongGroup.GROUP_TYPE_GENRES);
            changes.GroupTypes.Add(SongGroup.GROUP_TYPE_SETLISTS);
            changes.Groups = groups;
            Assert.True(changes.HasChanges);

            Assert.True(changes.Apply(ldm, selected));

            // The library's own song objects carry the changes at once (the lists are refreshed
            // from them).
            foreach (Song song in selected)
            {
                Assert.Same(song, ldm.GetSong(song.Id));
                Assert.Equal(5, song.Rating);
                Assert.Equal("Batch", song.Custom);
                Assert.Equal("ballad", song.Keywords);
                Assert.Equal(new[] { "Late Night", "Swing" }, song.Genres.Select(g => g.ToString()).OrderBy(n => n));
            }

            // Each song's update is queued for the tablet; the song that was not selected is not.
            var updates = ldm.GetDatabase().CachedCommands
                .Where(c => c.Table == "Songs" && c.CommandType == CachedSqlCommand.SqlType.Update).ToList();
            foreach (int id in ids)
            {
                Assert.Contains(updates, c => c.WhereArgs.Contains(id.ToString()));
            }
            Assert.DoesNotContain(updates, c => c.WhereArgs.Contains(other.Id.ToString()));

            ldm = TestHome.Reload(ldm, path);
            foreach (int id in ids)
            {
                Song found = ldm.GetSong(id);
                ldm.InitializeSong(found, false);
                // The checked fields and groups are set.
                Assert.Equal(5, found.Rating);
                Assert.Equal("Batch", found.Custom);
                Assert.Equal(new[] { "Late Night", "Swing" }, found.Genres.Select(g => g.ToString()).OrderBy(n => n));
                // The unchecked ones keep each song's own values, and its files and pages.
                Assert.Equal("ballad", found.Keywords);
                Assert.Equal("second " + found.Title, found.Custom2);
                Assert.Equal(1, found.Difficulty);
                Assert.Equal(new[] { "Ella Fitzgerald" }, found.Artists.Select(a => a.ToString()));
                Assert.Equal(new[] { "Standards" }, found.Collections.Select(c => c.ToString()));
                Assert.Equal(3, found.TotalPages);
                Assert.Equal(StorageConfig.StorageDir + found.Title + ".pdf", found.Files[0].AndroidPath);
            }

            // The setlists are replaced: all three are in the new one, the first left the old one.
            Assert.Equal(ids.OrderBy(i => i), ldm.Setlists.Single(s => s.Name == "Sunday").Songs.Select(s => s.Id).OrderBy(i => i));
            Assert.Empty(ldm.Setlists.Single(s => s.Name == "Friday").Songs);

            // The song left out of the batch is untouched.
            Song untouched = ldm.GetSong(other.Id);
            Assert.Equal(0, untouched.Rating);
            Assert.Equal("", untouched.Custom);
            Assert.Equal(new[] { "Swing" }, untouched.Genres.Select(g => g.ToString()));
            ldm.CloseDB();
        }
    }
}
