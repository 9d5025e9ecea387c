/*
 * Reads song text files through the app's document classes and checks what comes out. Two thin
 * subclasses run the setup and the line buffering of TextDocument and ChordProDocument and expose
 * the buffered lines. Import writes a file and sets it up with the detected encoding. The tests
 * cover ChordPro directives, chord spelling and transposition in four naming styles, key
 * detection, OpenSong conversion, a Windows-1251 file, right-to-left detection, shared display
 * settings and a missing file. Page layout is never reached, so no WPF type is used.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using OpenSong_Converter;
using SelbeVel;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Reads a song file the way TextDocument.BuildDocument does before it lays out pages: the
    /// settings are made, then the file is read line by line (BufferFileLines), which fills the
    /// song's metadata. Laying out pages measures text with WPF, so the tests stop before it.
    /// </summary>
    internal class ChordProReader : ChordProDocument
    {
        /// <summary>
        /// CreateSettings must run before Settings.Encoding is set, since it creates the Settings
        /// being written to. The file's encoding is copied over so the lines are decoded with it.
        /// </summary>
        public bool Load(SongFile file)
        {
            DocFile = file;
            CreateSettings();
            Settings.Encoding = file.TextDisplaySettings.Encoding;
            return BufferFileLines(file.Path);
        }

        /// <summary>
        /// The lines left after metadata lines have been used up.
        /// </summary>
        public List<string> Lines => _textLines;
    }

    internal class PlainTextReader : TextDocument
    {
        public bool Load(SongFile file)
        {
            DocFile = file;
            CreateSettings();
            Settings.Encoding = file.TextDisplaySettings.Encoding;
            return BufferFileLines(file.Path);
        }

        public List<string> Lines => _textLines;
    }

    public class TextTests
    {
        /// <summary>
        /// One folder per test class load. Import creates it when first needed.
        /// </summary>
        private static readonly string Folder = Path.Combine(Path.GetTempPath(), "msc-text-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// Writes a song file and sets it up as the importers do: a song file with default display
        /// settings and the encoding the charset detector finds.
        /// </summary>
        private static SongFile Import(string name, byte[] content, int fileType)
        {
            Directory.CreateDirectory(Folder);
            string path = Path.Combine(Folder, name);
            System.IO.File.WriteAllBytes(path, content);
            // The size passed is the content's byte length. Page range, page count and the other
            // numbers are fixed test values.
            SongFile file = new SongFile(path, 1, fileType, "1-1", content.Length, 0, 1, 0);
            file.IsFromTablet = false;
            file.LocalPath = path;
            file.TextDisplaySettings = new TextDisplaySettings(-1);
            // When no charset is detected, the encoding stays at the TextDisplaySettings default.
            string charset = CommonUtils.DetectCharset(path);
            if (charset != null)
            {
                file.TextDisplaySettings.Encoding = TextConfig.EncodingToEnum(charset);
            }
            return file;
        }

        private static SongFile Import(string name, string content, int fileType)
        {
            // UTF-8 without a byte order mark, so the file starts straight with its text.
            return Import(name, new UTF8Encoding(false).GetBytes(content), fileType);
        }

        [Fact]
        public void ChordProDirectivesBecomeTheSongsFieldsAndGroups()
        {
            SongFile file = Import("grace.txt",
                "{title: Amazing Grace}\n" +
                "{subtitle: Traditional}\n" +
                "{artist: John Newton}\n" +
                "{composer: William Walker}\n" +
                "{album: Hymns of Faith}\n" +
                "{year: 1779}\n" +
                "{key: G}\n" +
                "{tempo: 90}\n" +
                "{time: 3/4}\n" +
                "{capo: 2}\n" +
                "{duration: 3:05}\n" +
                "{meta: genre Gospel}\n" +
                "{meta: keywords hymn}\n" +
                "{meta: rating 4}\n" +
                "# not shown\n" +
                "{c: Verse 1}\n" +
                "A[G]mazing [G7]grace, how [C]sweet the [G]sound\n",
                FilePath.FILE_TYPE_TEXT);

            // A .txt file with directives is recognised as ChordPro.
            TextDocument chosen = ChordProDocument.ChooseDocumentType(new SelbeVel.File(file.Path), file.Path, file.TextDisplaySettings.Encoding);
            Assert.True(chosen.IsChordPro);

            ChordProReader doc = new ChordProReader();
            Assert.True(doc.Load(file));
            ChordProSettings settings = doc.GetChordProSettings();
            Assert.Equal(new[] { "Amazing Grace" }, settings.Titles);
            Assert.Equal(new[] { "Traditional" }, settings.Subtitles);
            Assert.Equal(new[] { 90 }, settings.Tempos);
            Assert.Equal(2, settings.Capo);
            // "3:05" is read as 3 × 60 + 5 = 185 seconds.
            Assert.Equal(185, settings.Duration);
            // The key directive ends up on the file's display settings, not only in the ChordPro
            // settings.
            Assert.Equal("G", file.TextDisplaySettings.DocKey.ToString());
            // Metadata lines are used up; comments in '#' too. The rest is left for the pages.
            Assert.Equal(new[] { "{c: Verse 1}", "A[G]mazing [G7]grace, how [C]sweet the [G]sound" }, doc.Lines);

            LibraryDataManager ldm = TestHome.NewLibrary(out string path);
            Song song = new Song();
            GroupAddList list = new GroupAddList();
            // The metadata is turned into groups in the GroupAddList, and into fields on the song,
            // against the given library.
            ChordProDocument.AddMetadata(doc.Settings, ldm, song, list, file);

            Assert.Equal(new[] { "John Newton" }, list.Artists.Select(g => g.ToString()));
            Assert.Equal(new[] { "William Walker" }, list.Composers.Select(g => g.ToString()));
            Assert.Equal(new[] { "Hymns of Faith" }, list.Albums.Select(g => g.ToString()));
            Assert.Equal(new[] { "1779" }, list.Years.Select(g => g.ToString()));
            Assert.Equal(new[] { "G" }, list.Keys.Select(g => g.ToString()));
            Assert.Equal(new[] { "3/4" }, list.Signatures.Select(g => g.ToString()));
            Assert.Equal(new[] { "Gospel" }, list.Genres.Select(g => g.ToString()));
            // The "keywords" and "rating" meta entries become song fields, not groups.
            Assert.Equal("hymn", song.Keywords);
            Assert.Equal(4, song.Rating);
            // The groups were created in the library.
            Assert.Contains(ldm.Artists, a => a.ToString() == "John Newton");
            ldm.CloseDB();
        }

        [Theory]
        // Default names: B is B, minor is "m".
        [InlineData(Chord.DEFAULT_STYLE, "Bb  Am7  F#m  C/E", "C Bm7 G#m D/F#")]
        // German: B is B flat, H is B.
        [InlineData(Chord.GERMAN_STYLE, "Bm7  H7  Fm  C", "Cm7 C#7 Gm D")]
        // Czech: as German, and minor is written "mi".
        [InlineData(Chord.CZECH_STYLE, "Ami  H7  B  Dmi", "Hmi C#7 C Emi")]
        // Scandinavian: H is B (B is read as B too), B flat is Bb.
        [InlineData(Chord.SCANDENAVIAN_STYLE, "H  Bb  H7  Em", "C# C C#7 F#m")]
        public void ChordsInATextFileAreRecognisedAndTransposedInEachNamingStyle(int style, string chordLine, string expected)
        {
            // TextConfig is static and shared, so both locales are saved here and restored in
            // finally, even when an assert fails.
            int source = TextConfig.SourceChordLocale;
            int display = TextConfig.DisplayChordLocale;
            TextConfig.SourceChordLocale = style;
            TextConfig.DisplayChordLocale = style;
            try
            {
                SongFile file = Import("chords" + style + ".txt",
                    "Title: Test\n" + chordLine + "\nSome words to sing along\n", FilePath.FILE_TYPE_TEXT);
                PlainTextReader doc = new PlainTextReader();
                Assert.True(doc.Load(file));
                Assert.Equal(new[] { "Test" }, doc.Settings.Titles);

                // Chord lines are found as the key detection finds them.
                TextPage page = new TextPage(doc, 0) { Settings = doc.Settings };
                List<Chord> chords = new List<Chord>();
                // doc.Lines[0] is the chord line because "Title: Test" was used up as metadata.
                // The lyric line on the next line must not be taken for chords.
                Assert.True(page.PopulateChordLine(TextPage._wordRegex.Split(doc.Lines[0].Trim()).ToList(), chords));
                Assert.False(page.PopulateChordLine(TextPage._wordRegex.Split(doc.Lines[1].Trim()).ToList(), new List<Chord>()));
                // The chord line's double spaces are collapsed to single ones to compare with the
                // chords joined by one space.
                Assert.Equal(chordLine.Replace("  ", " "), string.Join(" ", chords.Select(c => c.FullText)));

                // The pitch index of each root is kept before transposing, to check the way back.
                List<int> pitches = chords.Select(c => (int)Chord.INDEX_LOOKUP[c.RootNote]).ToList();

                // Up a whole tone, spelled with sharps.
                foreach (Chord chord in chords)
                {
                    // Up two semitones, spelled with sharps. In the default style Bb becomes C and
                    // F#m becomes G#m. In the German style H7 becomes C#7.
                    chord.Transform(0, 2, 0, Chord.C, false, TextDisplaySettings.USE_SHARPS_TRUE);
                }
                Assert.Equal(expected, string.Join(" ", chords.Select(c => c.FullText)));

                // Every amount back to zero takes each chord back to its own pitch.
                foreach (Chord chord in chords)
                {
                    // Amount 0 with no sharp preference must return every root to the pitch index
                    // recorded above.
                    chord.Transform(0, 0, 0, Chord.C, false, TextDisplaySettings.USE_SHARPS_NOT_SET);
                }
                Assert.Equal(pitches, chords.Select(c => (int)Chord.INDEX_LOOKUP[c.RootNote]));
            }
            finally
            {
                TextConfig.SourceChordLocale = source;
                TextConfig.DisplayChordLocale = display;
            }
        }

        [Fact]
        public void TheKeyOfATextFileIsFoundFromItsChords()
        {
            SongFile file = Import("key.txt",
                "Em       C        G       D\nWords over words\nEm       C        D       Em\nMore words here\n[Outro] la la\n",
                FilePath.FILE_TYPE_TEXT);
            PlainTextReader doc = new PlainTextReader();
            Assert.True(doc.Load(file));

            // The first chord line's first chord.
            Assert.Equal("Em", doc.GetFirstChord().FullText);
            // A closing line that opens with a bracketed label holds no chord, so the search goes on up.
            Assert.Equal("Em", doc.GetLastChord().FullText);
            List<Chord> chords = new List<Chord>();
            TextPage page = new TextPage(doc, 0) { Settings = doc.Settings };
            foreach (string line in doc.Lines)
            {
                // Each line is offered. The chords collected from the chord lines decide the key.
                page.PopulateChordLine(TextPage._wordRegex.Split(line.Trim()).ToList(), chords);
            }
            Assert.Equal("Em", SelbeVel.Text.Key.FindKey(chords).ToString());
        }

        [Fact]
        public void AKeyLineThatIsNoChordDoesNotStopTheFileFromLoading()
        {
            SongFile file = Import("nokey.txt", "Key: unknown\nG   C\nWords\n", FilePath.FILE_TYPE_TEXT);
            PlainTextReader doc = new PlainTextReader();

            Assert.True(doc.Load(file));
            // All three lines are kept: the unreadable key line is not used up as metadata, and
            // loading still succeeds.
            Assert.Equal(3, doc.Lines.Count);
            // No key is set, so DocKey prints as an empty string.
            Assert.Equal("", file.TextDisplaySettings.DocKey.ToString());
        }

        [Fact]
        public void AnOpenSongFileIsConvertedToChordPro()
        {
            string xml =
                "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n" +
                "<song>\n" +
                "  <title>Amazing Grace</title>\n" +
                "  <author>John Newton</author>\n" +
                "  <key>G</key>\n" +
                "  <tempo>96 bpm</tempo>\n" +
                "  <time_sig>3/4</time_sig>\n" +
                "  <capo print=\"false\">2</capo>\n" +
                "  <lyrics>[V]\n" +
                ";sung softly\n" +
                ".G             G7        C\n" +
                "1Amazing grace how sweet the sound\n" +
                "2'Twas grace that taught my heart\n" +
                "[C]\n" +
                ".C      G\n" +
                " Praise the Lord\n" +
                "</lyrics>\n" +
                "</song>\n";

            // In the lyrics, a line starting with "." holds chords, a digit starts a verse line,
            // ";" starts a comment, and [V] or [C] names a section.
            string chordPro = OpenSong_to_ChordPro.ConvertSong(xml);

            string[] lines = chordPro.Split('\n');
            Assert.Equal(new[] { "{title: Amazing Grace}", "{artist: John Newton}", "{key: G}", "{tempo: 96}", "{time: 3/4}", "{capo: 2}" }, lines.Take(6));
            Assert.Contains("{comment: Verse 1}", lines);
            // Chords are placed by column. After the leading "." G7 sits at column 14, which is
            // the "h" of "how" in the lyric. C sits at column 24, the "t" of "the".
            Assert.Contains("[G]Amazing grace [G7]how sweet [C]the sound", lines);
            Assert.Contains("{comment: Verse 2}", lines);
            // The verse line labelled 2 gets the same chord columns, which land inside "that" and
            // before "my".
            Assert.Contains("[G]'Twas grace th[G7]at taught [C]my heart", lines);
            Assert.Contains("{start_of_chorus}", lines);
            // The lyric's leading space takes the place of the prefix character, so "Praise"
            // starts at column 0 under C.
            Assert.Contains("[C]Praise [G]the Lord", lines);
            Assert.Contains("{end_of_chorus}", lines);
            Assert.DoesNotContain(lines, l => l.Contains("softly"));
        }

        [Fact]
        public void AFileThatIsNoOpenSongSongIsNotConverted()
        {
            // Text that is not XML fails while parsing. Well-formed XML whose root is not <song>
            // fails with FormatException instead.
            Assert.Throws<XmlException>(() => OpenSong_to_ChordPro.ConvertSong("Amazing grace, how sweet"));
            Assert.Throws<FormatException>(() => OpenSong_to_ChordPro.ConvertSong("<html><title>x</title></html>"));

            // The importer's own call gives no file for it.
            SongFile file = Import("notes.xml", "<notes/>", FilePath.FILE_TYPE_OPENSONG);
            Assert.Null(FileUtils.ConvertOpenSong(file.Path));
        }

        [Fact]
        public void ATextFileInANonUtf8EncodingIsReadWithTheDetectedCharset()
        {
            string text =
                "Title: Песня о Родине\n" +
                "Широка страна моя родная,\n" +
                "Много в ней лесов, полей и рек.\n" +
                "Я другой такой страны не знаю,\n" +
                "Где так вольно дышит человек.\n" +
                "От Москвы до самых до окраин,\n" +
                "С южных гор до северных морей\n" +
                "Человек проходит, как хозяин\n" +
                "Необъятной Родины своей.\n";
            // The code pages provider must be registered before GetEncoding(1251) is available on
            // .NET.
            System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
            SongFile file = Import("cyrillic.txt", System.Text.Encoding.GetEncoding(1251).GetBytes(text), FilePath.FILE_TYPE_TEXT);

            // The encoding found by Import's charset detection is stored in the file's display
            // settings before loading.
            Assert.Equal(TextConfig.ENCODING_WINDOWS_1251, file.TextDisplaySettings.Encoding);
            PlainTextReader doc = new PlainTextReader();
            Assert.True(doc.Load(file));
            Assert.Equal(new[] { "Песня о Родине" }, doc.Settings.Titles);
            // The title line is used up, so the first buffered line is the first lyric line,
            // decoded correctly.
            Assert.Equal("Широка страна моя родная,", doc.Lines[0]);
        }

        [Fact]
        public void AHebrewSongWhoseChordLinesComeFirstIsShownRightToLeft()
        {
            // Five chord-only lines come before any Hebrew text.
            SongFile file = Import("hebrew.txt",
                "Am   G   F   E\nAm   G   F   E\nDm   Am\nE   Am\nAm   G   F   E\n" +
                "\u05E9\u05DC\u05D5\u05DD \u05E2\u05DC\u05D9\u05DB\u05DD\n\u05D4\u05D1\u05D0\u05E0\u05D5\n\u05E9\u05DC\u05D5\u05DD\n",
                FilePath.FILE_TYPE_TEXT);

            Assert.True(TextDocument.IsRtlFile(file.Path, file.TextDisplaySettings.Encoding));
        }

        [Fact]
        public void SharedDisplaySettingsLeaveTheSongsOwnStructure()
        {
            SongFile file = Import("structure.txt", "Title: Test\n", FilePath.FILE_TYPE_TEXT);
            file.TextDisplaySettings.Structure = "V1 C V2 C";
            TextDisplaySettings shared = new TextDisplaySettings(-1) { Structure = "C V1", LyricsSize = 31 };

            // The second argument is false: shared sizes are applied, while the file's own
            // structure is kept.
            file.ApplyTextDisplaySettings(shared, false);

            Assert.Equal(31, file.TextDisplaySettings.LyricsSize);
            Assert.Equal("V1 C V2 C", file.TextDisplaySettings.Structure);
        }

        [Fact]
        public void AMissingTextFileFailsToLoad()
        {
            // No file is written at this path, so the read has nothing to open.
            SongFile file = new SongFile(Path.Combine(Folder, "missing.txt"), 1, FilePath.FILE_TYPE_TEXT, "1-1", 0, 0, 1, 0);
            file.LocalPath = Path.Combine(Folder, "missing.txt");
            file.TextDisplaySettings = new TextDisplaySettings(-1);

            Assert.False(new PlainTextReader().Load(file));
            // With no File object and encoding 0, a plain text document is chosen rather than
            // ChordPro.
            Assert.False(ChordProDocument.ChooseDocumentType(null, file.Path, 0).IsChordPro);
        }
    }
}
