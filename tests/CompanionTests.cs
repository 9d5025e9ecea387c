using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using MobileSheetsCompanion;
using SelbeVel;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The Companion's jobs that touch no WPF type: reading a library backup (.msb) into the songs
    /// and offsets the extraction takes (BackupReader, what MainWindow hands to ExtractProgress).
    /// </summary>
    public class CompanionTests : IDisposable
    {
        private readonly string _dir;
        private readonly string _tmp = Environment.GetEnvironmentVariable("TMPDIR");

        public CompanionTests()
        {
            _dir = Path.Combine(TestHome.Folder, "companion-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(_dir);
            // BackupReader copies the backup's database into the temp folder.
            Environment.SetEnvironmentVariable("TMPDIR", _dir);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("TMPDIR", _tmp);
            try
            {
                Directory.Delete(_dir, true);
            }
            catch (IOException)
            {
            }
        }

        /// <summary>
        /// Writes a backup the way BackupDialog stores the tablet's TRANSFER_BACKUP stream:
        /// big-endian numbers, each record a long length and its bytes.
        /// </summary>
        private class BackupWriter
        {
            public readonly MemoryStream Stream = new MemoryStream();

            public void Int(int value)
            {
                byte[] b = new byte[4];
                BinaryPrimitives.WriteInt32BigEndian(b, value);
                Stream.Write(b, 0, 4);
            }

            public void Long(long value)
            {
                byte[] b = new byte[8];
                BinaryPrimitives.WriteInt64BigEndian(b, value);
                Stream.Write(b, 0, 8);
            }

            public void Key(string key)
            {
                byte[] b = new byte[2];
                BinaryPrimitives.WriteInt16BigEndian(b, (short)key.Length);
                Stream.Write(b, 0, 2);
                byte[] k = Encoding.UTF8.GetBytes(key);
                Stream.Write(k, 0, k.Length);
            }

            /// <summary>
            /// A record; returns the position of its length.
            /// </summary>
            public long Record(byte[] data)
            {
                long pos = Stream.Position;
                Long(data.Length);
                Stream.Write(data, 0, data.Length);
                return pos;
            }

            /// <summary>
            /// Everything before the songs, for a version 6 backup carrying the given database.
            /// </summary>
            public void Header(int version, byte[] database)
            {
                Int(version);
                Int(2);
                Key("display_settings");
                Record(Encoding.UTF8.GetBytes("<prefs/>"));
                Key("tab_states");
                Record(new byte[0]);
                Record(new byte[] { 1, 2, 3 });
                Record(new byte[8]);
                Record(new byte[8]);
                Int(1);
                Key("opened");
                Record(new byte[4]);
                Record(database);
            }

            public string Save(string path)
            {
                System.IO.File.WriteAllBytes(path, Stream.ToArray());
                return path;
            }
        }

        private static byte[] Bytes(string text)
        {
            return Encoding.UTF8.GetBytes(text);
        }

        /// <summary>
        /// A library on a database file, as the tablet's backup would carry it.
        /// </summary>
        private static byte[] Library(out Song first, out Song second, out Song third)
        {
            var ldm = TestHome.NewLibrary(out string path);
            Song a = TestHome.NewSong("Autumn Leaves", 2);
            a.AddFile(new SongFile("/music/shared.pdf", 1, FilePath.FILE_TYPE_PDF, "1-1", 1000, 0, 1, 3), false);
            a.AudioFiles.Add(new AudioFile(-1, "Leaves", "/music/leaves.mp3", 1, 5, 0, 0, 0, 0, 1f, "", 0, 1f, 0));
            first = TestHome.Add(ldm, a, new[] { "Kosma" }, new string[0], new string[0]);
            Song b = TestHome.NewSong("Blue Bossa", 1);
            b.AddFile(new SongFile("/music/shared.pdf", 1, FilePath.FILE_TYPE_PDF, "1-1", 1000, 0, 1, 3), false);
            second = TestHome.Add(ldm, b, new[] { "Dorham" }, new string[0], new string[0]);
            third = TestHome.Add(ldm, TestHome.NewSong("Caravan", 1), new[] { "Tizol" }, new string[0], new string[0]);
            ldm.CloseDB();
            return System.IO.File.ReadAllBytes(path);
        }

        /// <summary>
        /// Reads a file's bytes the way ExtractProgress.ProcessThread does: the record at the song's
        /// offset, or, for a length of 0, the record the file offsets point at.
        /// </summary>
        private static List<string> Extract(FileStream reader, Song song, Dictionary<Song, long> offsets, Dictionary<string, long> fileOffsets)
        {
            var contents = new List<string>();
            long offset = offsets[song];
            foreach (SongFile f in song.Files)
            {
                byte[] ob = new byte[8];
                reader.Position = offset;
                reader.ReadExactly(ob, 0, 8);
                long size = BinaryPrimitives.ReadInt64BigEndian(ob);
                offset += size + 8;
                if (size == 0 && fileOffsets.TryGetValue(f.AndroidPath, out long foffset))
                {
                    reader.Position = foffset;
                    reader.ReadExactly(ob, 0, 8);
                    size = BinaryPrimitives.ReadInt64BigEndian(ob);
                }
                byte[] data = new byte[size];
                reader.ReadExactly(data, 0, (int)size);
                contents.Add(Encoding.UTF8.GetString(data));
            }
            foreach (AudioFile f in song.AudioFiles)
            {
                byte[] ob = new byte[8];
                reader.Position = offset;
                reader.ReadExactly(ob, 0, 8);
                long size = BinaryPrimitives.ReadInt64BigEndian(ob);
                offset += size + 8;
                byte[] data = new byte[size];
                reader.ReadExactly(data, 0, (int)size);
                contents.Add(Encoding.UTF8.GetString(data));
            }
            return contents;
        }

        [Fact]
        public void BackupIsReadIntoTheSongsAndOffsetsTheExtractionReads()
        {
            byte[] db = Library(out Song first, out Song second, out Song third);
            var w = new BackupWriter();
            w.Header(BackupReader.BACKUP_VERSION_6_CODE, db);
            // First song: its two files, the shared file, its audio track.
            w.Long(BackupReader.MAGIC_KEY);
            w.Long(first.Id);
            w.Record(Bytes("autumn-1"));
            long sharedRecord = w.Record(Bytes("shared"));
            w.Record(Bytes("leaf!"));
            // A song the tablet found no files for leaves only the key.
            w.Long(BackupReader.MAGIC_KEY);
            // Second song: its own file, then the shared file sent already (length 0).
            w.Long(BackupReader.MAGIC_KEY);
            w.Long(second.Id);
            w.Record(Bytes("bossa"));
            w.Long(0);
            w.Long(BackupReader.MAGIC_KEY);
            w.Long(third.Id);
            w.Record(Bytes("caravan"));
            string path = w.Save(Path.Combine(_dir, "library.msb"));

            var songs = new List<Song>();
            var offsets = new Dictionary<Song, long>();
            var fileOffsets = new Dictionary<string, long>();
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read))
            {
                Assert.True(BackupReader.Read(stream, songs, offsets, fileOffsets));

                Assert.Equal(new[] { "Autumn Leaves", "Blue Bossa", "Caravan" }, songs.Select(s => s.Title));
                Assert.Equal(sharedRecord, fileOffsets[songs[0].Files[1].AndroidPath]);
                Assert.Equal(new[] { "autumn-1", "shared", "leaf!" }, Extract(stream, songs[0], offsets, fileOffsets));
                Assert.Equal(new[] { "bossa", "shared" }, Extract(stream, songs[1], offsets, fileOffsets));
                Assert.Equal(new[] { "caravan" }, Extract(stream, songs[2], offsets, fileOffsets));
            }
            // The database copy is gone once read.
            Assert.Empty(Directory.GetFiles(_dir, "*.db"));
        }

        [Fact]
        public void BackupMadeWithoutAudioKeepsTheSongsButNoAudioToExtract()
        {
            byte[] db = Library(out Song first, out Song second, out Song third);
            var w = new BackupWriter();
            w.Header(BackupReader.BACKUP_VERSION_6_CODE, db);
            w.Long(BackupReader.MAGIC_KEY);
            w.Long(first.Id);
            w.Record(Bytes("autumn-1"));
            w.Record(Bytes("shared"));
            // Without audio the tablet still sends the track's length, but not its bytes.
            w.Long(5);
            w.Long(BackupReader.MAGIC_KEY);
            w.Long(third.Id);
            w.Record(Bytes("caravan"));
            string path = w.Save(Path.Combine(_dir, "noaudio.msb"));

            var songs = new List<Song>();
            var offsets = new Dictionary<Song, long>();
            var fileOffsets = new Dictionary<string, long>();
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read))
            {
                Assert.True(BackupReader.Read(stream, songs, offsets, fileOffsets));
                Assert.Equal(new[] { "Autumn Leaves", "Caravan" }, songs.Select(s => s.Title));
                Assert.Empty(songs[0].AudioFiles);
                Assert.Equal(new[] { "autumn-1", "shared" }, Extract(stream, songs[0], offsets, fileOffsets));
                Assert.Equal(new[] { "caravan" }, Extract(stream, songs[1], offsets, fileOffsets));
            }
        }

        [Fact]
        public void AFileImportedOverALongerOneKeepsOnlyTheNewBytes()
        {
            string source = Path.Combine(_dir, "new.pdf");
            string target = Path.Combine(_dir, "old.pdf");
            System.IO.File.WriteAllBytes(source, Bytes("short"));
            System.IO.File.WriteAllBytes(target, Bytes("a much longer old file"));
            using (var input = new FileInputStream(source))
            {
                Assert.True(StorageUtils.WriteBytesToFile(new byte[4], 5, new SelbeVel.File(target), input));
            }
            Assert.Equal("short", System.IO.File.ReadAllText(target));
        }

        private bool ReadBackup(byte[] content)
        {
            string path = Path.Combine(_dir, Guid.NewGuid().ToString("N") + ".msb");
            System.IO.File.WriteAllBytes(path, content);
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read))
            {
                return BackupReader.Read(stream, new List<Song>(), new Dictionary<Song, long>(), new Dictionary<string, long>());
            }
        }

        [Fact]
        public void BackupThatIsNotOneTheCompanionWritesIsRefused()
        {
            byte[] db = Library(out Song first, out Song second, out Song third);

            // A version older than the connector accepts (version 2).
            var old = new BackupWriter();
            old.Header(1234567891, db);
            Assert.False(ReadBackup(old.Stream.ToArray()));

            // A song that does not start with the key.
            var noKey = new BackupWriter();
            noKey.Header(BackupReader.BACKUP_VERSION_6_CODE, db);
            noKey.Long(12345);
            noKey.Long(third.Id);
            noKey.Record(Bytes("caravan"));
            Assert.False(ReadBackup(noKey.Stream.ToArray()));

            // A song id the backup's database does not know.
            var unknown = new BackupWriter();
            unknown.Header(BackupReader.BACKUP_VERSION_6_CODE, db);
            unknown.Long(BackupReader.MAGIC_KEY);
            unknown.Long(9999);
            unknown.Record(Bytes("caravan"));
            Assert.False(ReadBackup(unknown.Stream.ToArray()));

            // Fewer records than the song has files.
            var missing = new BackupWriter();
            missing.Header(BackupReader.BACKUP_VERSION_6_CODE, db);
            missing.Long(BackupReader.MAGIC_KEY);
            missing.Long(second.Id);
            missing.Record(Bytes("bossa"));
            missing.Long(BackupReader.MAGIC_KEY);
            missing.Long(third.Id);
            missing.Record(Bytes("caravan"));
            Assert.False(ReadBackup(missing.Stream.ToArray()));

            // A backup cut off inside a file's bytes, and one cut off inside the database.
            var whole = new BackupWriter();
            whole.Header(BackupReader.BACKUP_VERSION_6_CODE, db);
            whole.Long(BackupReader.MAGIC_KEY);
            whole.Long(third.Id);
            whole.Record(Bytes("caravan"));
            byte[] all = whole.Stream.ToArray();
            Assert.False(ReadBackup(all.Take(all.Length - 3).ToArray()));
            Assert.False(ReadBackup(all.Take(all.Length / 2).ToArray()));

            Assert.Empty(Directory.GetFiles(_dir, "*.db"));
        }
    }
}
