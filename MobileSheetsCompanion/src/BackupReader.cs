using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using SelbeVel;

namespace MobileSheetsCompanion
{
    /// <summary>
    /// Reads a library backup (.msb) for ExtractProgress. The file is the tablet's TRANSFER_BACKUP
    /// stream as BackupDialog.OnBackupProgress writes it (SocketConnector.HandleBackupTransfer
    /// parses the same stream as it arrives), all numbers big-endian:
    /// int version code; from version 4 the preferences (int count, then per preference a short
    /// key length, the key and a record); from version 5 one record; from version 6 two records
    /// and the analytics (int count, then per entry a short key length, the key and a record);
    /// the database as a record; then per song MAGIC_KEY, the long song id and a record per file
    /// that is not a blank page and per audio file, in the order of the song's files in the
    /// database. A record is a long length followed by that many bytes (none when the length is
    /// not positive; audio lengths come without bytes when the backup was made without audio).
    /// A length of 0 stands for a file whose bytes an earlier song already carried.
    /// </summary>
    public static class BackupReader
    {
        // The values of BackupDialog's constants. They are repeated here because BackupDialog is a
        // window: reading its statics would load the window type.
        public const int BACKUP_VERSION_3_CODE = 1234567892;
        public const int BACKUP_VERSION_4_CODE = 1234567893;
        public const int BACKUP_VERSION_5_CODE = 1234567894;
        public const int BACKUP_VERSION_6_CODE = 1234567895;
        public const long MAGIC_KEY = 1287706427353294236L;

        /// <summary>
        /// Fills songs with the songs the backup holds (their files and audio files loaded from the
        /// database inside the backup), offsets with the position of each song's first file record
        /// and fileOffsets with the position of the record that carries each file's bytes, by its
        /// tablet path. A song's Files list only the files that have a record (blank pages have
        /// none), and its AudioFiles are emptied when the backup holds no audio bytes. The database
        /// is copied to the temp folder while read and deleted afterwards. Returns false when the
        /// version is not one the Companion writes, the file ends early, a song does not start with
        /// MAGIC_KEY, a song id is not in the database, or the records do not match the songs.
        /// </summary>
        public static bool Read(FileStream stream, List<Song> songs, Dictionary<Song, long> offsets, Dictionary<string, long> fileOffsets)
        {
            string dbPath = null;
            LibraryDataManager ldm = null;
            try
            {
                stream.Position = 0;
                int version = ReadInt(stream);
                if (version != BACKUP_VERSION_3_CODE && version != BACKUP_VERSION_4_CODE && version != BACKUP_VERSION_5_CODE && version != BACKUP_VERSION_6_CODE)
                    return false;

                if (version >= BACKUP_VERSION_4_CODE)
                {
                    int preferences = ReadInt(stream);
                    for (int i = 0; i < preferences; i++)
                    {
                        SkipKey(stream);
                        SkipRecord(stream);
                    }
                }
                if (version >= BACKUP_VERSION_5_CODE)
                {
                    SkipRecord(stream);
                }
                if (version >= BACKUP_VERSION_6_CODE)
                {
                    // Pages swiped, time in app, then the analytics
                    SkipRecord(stream);
                    SkipRecord(stream);
                    int analyticsSize = ReadInt(stream);
                    for (int i = 0; i < analyticsSize; i++)
                    {
                        SkipKey(stream);
                        SkipRecord(stream);
                    }
                }

                long dbLen = ReadLong(stream);
                if (dbLen <= 0 || dbLen > stream.Length - stream.Position)
                    return false;
                dbPath = Path.Combine(Path.GetTempPath(), "backup_" + Guid.NewGuid().ToString("N") + ".db");
                using (FileStream db = new FileStream(dbPath, FileMode.Create, FileAccess.Write))
                {
                    CopyBytes(stream, db, dbLen);
                }
                long songsStart = stream.Position;

                ldm = new LibraryDataManager(TabletConfig.TabletVersion, null);
                if (!ldm.OpenOrCreateDatabase(dbPath) || !ldm.PopulateLibraryObjects(false))
                    return false;

                stream.Position = songsStart;
                while (stream.Position < stream.Length)
                {
                    if (ReadLong(stream) != MAGIC_KEY)
                        return false;
                    // A song the tablet found no files for leaves only its MAGIC_KEY.
                    if (stream.Position == stream.Length)
                        break;
                    long songId = ReadLong(stream);
                    if (songId == MAGIC_KEY)
                    {
                        stream.Position -= 8;
                        continue;
                    }

                    Song song = ldm.GetSong((int)songId);
                    if (song == null)
                        return false;
                    ldm.InitializeSong(song, false);
                    // ExtractProgress reads one record per file in Files.
                    song.Files.RemoveAll(f => f.IsBlank);

                    long offset = stream.Position;
                    Dictionary<string, long> songFileOffsets = new Dictionary<string, long>();
                    foreach (SongFile file in song.Files)
                    {
                        long recordPos = stream.Position;
                        long len = ReadLong(stream);
                        if (len > 0)
                        {
                            if (file.AndroidPath != null && !fileOffsets.ContainsKey(file.AndroidPath) && !songFileOffsets.ContainsKey(file.AndroidPath))
                                songFileOffsets[file.AndroidPath] = recordPos;
                            Skip(stream, len);
                        }
                    }

                    long audioStart = stream.Position;
                    if (!SkipAudio(stream, song, true))
                    {
                        stream.Position = audioStart;
                        if (!SkipAudio(stream, song, false))
                            return false;
                        song.AudioFiles.Clear();
                    }

                    foreach (KeyValuePair<string, long> pair in songFileOffsets)
                        fileOffsets[pair.Key] = pair.Value;
                    songs.Add(song);
                    offsets[song] = offset;
                }
                return true;
            }
            catch (EndOfStreamException)
            {
                return false;
            }
            catch (IOException)
            {
                return false;
            }
            finally
            {
                if (ldm != null)
                    ldm.CloseDB();
                if (dbPath != null)
                {
                    try
                    {
                        System.IO.File.Delete(dbPath);
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Steps over a song's audio records, with or without their bytes, and tells whether that
        /// ends where the next song (or the file) begins.
        /// </summary>
        private static bool SkipAudio(FileStream stream, Song song, bool withData)
        {
            try
            {
                for (int i = 0; i < song.AudioFiles.Count; i++)
                {
                    long len = ReadLong(stream);
                    if (withData && len > 0)
                        Skip(stream, len);
                }
                if (stream.Position == stream.Length)
                    return true;
                long next = ReadLong(stream);
                stream.Position -= 8;
                return next == MAGIC_KEY;
            }
            catch (EndOfStreamException)
            {
                return false;
            }
        }

        private static void SkipKey(FileStream stream)
        {
            byte[] buf = ReadBytes(stream, 2);
            Skip(stream, BinaryPrimitives.ReadInt16BigEndian(buf));
        }

        private static void SkipRecord(FileStream stream)
        {
            long len = ReadLong(stream);
            if (len > 0)
                Skip(stream, len);
        }

        private static void Skip(FileStream stream, long len)
        {
            if (len < 0 || len > stream.Length - stream.Position)
                throw new EndOfStreamException();
            stream.Position += len;
        }

        private static void CopyBytes(FileStream from, FileStream to, long len)
        {
            byte[] buf = new byte[1024 * 1024];
            while (len > 0)
            {
                int count = (int)Math.Min(buf.Length, len);
                from.ReadExactly(buf, 0, count);
                to.Write(buf, 0, count);
                len -= count;
            }
        }

        private static int ReadInt(FileStream stream)
        {
            return BinaryPrimitives.ReadInt32BigEndian(ReadBytes(stream, 4));
        }

        private static long ReadLong(FileStream stream)
        {
            return BinaryPrimitives.ReadInt64BigEndian(ReadBytes(stream, 8));
        }

        private static byte[] ReadBytes(FileStream stream, int count)
        {
            byte[] buf = new byte[count];
            stream.ReadExactly(buf, 0, count);
            return buf;
        }
    }
}
