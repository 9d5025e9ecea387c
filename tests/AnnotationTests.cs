/*
 * Writes a page's annotations to a library database file through one LibraryDataManager, reads
 * them back through a second one on the same file, and checks page counts and sizes of a generated
 * PDF. The first test builds a one-page song with two layers and thirteen annotations from
 * CreateAnnotations, stores it, closes the writer, then reads the song back. Describe flattens
 * each annotation's stored properties into one string, so the written and read sets can be
 * compared as sorted lists whatever order the rows come back in. The second test writes a PDF with
 * WritePdf and opens it through SinglePageRenderer. It reads page sizes through PdfLibrary and
 * releases the document in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using SelbeVel;
using SelbeVel.Annotations;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Annotations and PDFs through SelbeVel's own classes: a page's annotations go through
    /// LibraryDataManager into a library database file in a temp folder and are read back by a
    /// second LibraryDataManager on the same file (PopulateLibraryObjects, InitializeSong, which
    /// runs DatabaseManager.ReadAnnotations); a PDF added to a song reports its page count and
    /// page sizes through PdfLibrary over the mb_renderer stand-in. Nothing here touches WPF.
    /// </summary>
    public class AnnotationTests : IDisposable
    {
        /// <summary>
        /// Every annotation gets the same source page size, zoom and version, and Describe prints
        /// them all, so a column that reads back differently changes the comparison.
        /// </summary>
        private const double SRC_W = 600;
        private const double SRC_H = 800;
        private const double ZOOM_X = 1.5;
        private const double ZOOM_Y = 1.25;
        private const int VERSION = 1;

        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own folder, database and
        /// PDF.
        /// </summary>
        private readonly string _dir;

        public AnnotationTests()
        {
            // The "N" format gives 32 hex digits with no hyphens, which keeps the folder name
            // plain.
            _dir = Path.Combine(Path.GetTempPath(), "selbevel-ann-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(_dir);
        }

        public void Dispose()
        {
            try
            {
                // The delete is recursive, and any exception is swallowed so a leftover file
                // handle cannot turn a passed test into a failure.
                Directory.Delete(_dir, true);
            }
            catch (Exception)
            {
            }
        }

        [Fact]
        public void PageAnnotationsAreWrittenToTheLibraryAndReadBackTheSame()
        {
            string dbPath = Path.Combine(_dir, "mobilesheets.db");
            string imagePath = Path.Combine(_dir, "page.png");
            // A few bytes are enough for the image path to name an existing file.
            System.IO.File.WriteAllBytes(imagePath, new byte[] { 0x89, 0x50, 0x4E, 0x47 });

            // A one-page image song; its page has two layers, the second one hidden.
            SongFile file = new SongFile(imagePath, 1, FilePath.FILE_TYPE_IMAGE, "1-1", 4, 0, 1, 0);
            file.LocalPath = imagePath;
            file.IsFromTablet = false;
            PageInfo page = new PageInfo(0, 0);
            page.File = file;
            page.FileIndex = 0;
            page.Bounds = new SelbeVel.Rect(0, 0, 0, 0);
            page.Annotations = new AnnotationLayerList();
            // Layers start with id -1 and indexes 0 and 1; annotations name their layer by that
            // index, the third constructor argument in CreateAnnotations.
            page.Annotations.Add(new AnnotationLayer(-1, "Layer 1", 0, true, 0));
            page.Annotations.Add(new AnnotationLayer(-1, "Notes", 0, false, 1));

            List<Annotation> written = CreateAnnotations(page);
            foreach (Annotation ann in written)
            {
                // AddAnnotation puts each annotation into the layer whose index equals its Layer
                // value, which the last loop of the test checks after the read.
                page.Annotations.AddAnnotation(ann.Layer, ann);
            }

            Song song = new Song();
            song.Title = "Annotated";
            song.Files.Add(file);
            song.Pages.Add(page);
            song.TotalPages = 1;

            LibraryDataManager writer = new LibraryDataManager(1, null);
            Assert.True(writer.OpenOrCreateDatabase(dbPath));
            writer.StorageDir = _dir;
            Song stored = writer.AddSong(song);
            Assert.NotNull(stored);
            // The annotations were built with ids of -1, and AddSong fills their ids in on the
            // same objects, which the next assertion relies on.
            Assert.True(stored.Id >= 0);
            // Every annotation got its base row and its own row.
            Assert.All(written, a => Assert.True(a.BaseId >= 0 && a.Id >= 0));
            // The writer is closed first so the reader sees only what reached the file, not the
            // writer's objects in memory.
            writer.CloseDB();

            LibraryDataManager reader = new LibraryDataManager(1, null);
            Assert.True(reader.OpenOrCreateDatabase(dbPath));
            reader.StorageDir = _dir;
            Assert.True(reader.PopulateLibraryObjects(false));
            Song loaded = reader.GetSong(stored.Id);
            Assert.NotNull(loaded);
            // The song from GetSong does not yet carry its pages' annotations; InitializeSong
            // reads them.
            reader.InitializeSong(loaded, false);
            reader.CloseDB();

            PageInfo loadedPage = loaded.GetPageInfo(0);
            Assert.NotNull(loadedPage);
            AnnotationLayerList layers = loadedPage.Annotations;
            Assert.Equal(2, layers.Count);
            // Layers are ordered by Index because the order they come back in is not part of what
            // is checked.
            Assert.Equal(new[] { "Layer 1", "Notes" }, layers.Layers.OrderBy(l => l.Index).Select(l => l.Name));
            Assert.Equal(new[] { true, false }, layers.Layers.OrderBy(l => l.Index).Select(l => l.IsVisible));

            List<Annotation> read = layers.Layers.SelectMany(l => l.Annotations).ToList();
            // Equal counts catch lost or duplicated rows that the comparison of distinct
            // descriptions alone could miss if strings repeated.
            Assert.Equal(written.Count, read.Count);
            Assert.Equal(
                written.Select(Describe).OrderBy(s => s, StringComparer.Ordinal),
                read.Select(Describe).OrderBy(s => s, StringComparer.Ordinal));

            // Each annotation sits in the layer it was written to.
            foreach (AnnotationLayer layer in layers.Layers)
            {
                Assert.All(layer.Annotations, a => Assert.Equal(layer.Index, a.Layer));
            }
        }

        /// <summary>
        /// One of each kind the database stores. Sizes, widths and zooms are values a float holds
        /// exactly, since the reader reads those columns as float.
        /// </summary>
        private static List<Annotation> CreateAnnotations(PageInfo page)
        {
            // The ARGB literals are above int.MaxValue, so unchecked turns them into negative
            // ints; Describe prints them with X8, giving the same eight hex digits back.
            int red = unchecked((int)0xFFCC2211);
            int blue = unchecked((int)0xFF1133CC);
            int fill = unchecked((int)0x8044AA66);

            // Free-hand buffer: fixed width flag, then one segment of 6 values (3 points) of size 2.5.
            double[] freeHand = { 0, 6, 2.5, 10, 10, 20, 25, 30, 15 };
            // Same layout as freeHand: flag 0, then 8 values at size 12, so this segment holds
            // four points.
            double[] highlight = { 0, 8, 12, 40, 40, 60, 42, 80, 44, 100, 46 };

            // FontIndex and color are set after construction; Describe records both, along with
            // the symbol character.
            StampImage fontStamp = new StampImage("\uE050", 2.5, StampImage.IMAGE_TYPE_FONT);
            fontStamp.FontIndex = 3;
            fontStamp.SetColor(blue);

            // The path is relative and only its file name is compared, so Path.Combine's separator
            // does not matter.
            StampImage bitmapStamp = new StampImage(Path.Combine("stamps", "star.png"), 1.5, StampImage.IMAGE_TYPE_BITMAP);
            bitmapStamp.SetColor(red);

            // Eight annotations go on layer 0 and five on layer 1, the hidden "Notes" layer, so
            // the test also shows that a hidden layer's annotations are stored.
            return new List<Annotation>
            {
                new FreeForm(-1, -1, 0, freeHand, freeHand.Length, red, 2.5, false, true, 80, ZOOM_X, ZOOM_Y, page, SRC_W, SRC_H, VERSION),
                new FreeForm(-1, -1, 1, highlight, highlight.Length, fill, 12, true, false, 50, ZOOM_X, ZOOM_Y, page, SRC_W, SRC_H, VERSION),
                new Line(-1, -1, 0, new double[] { 10, 20, 110, 220 }, 4, blue, 3, false, Annotation.PM_ROUND, 100, ZOOM_X, ZOOM_Y, page, SRC_W, SRC_H, VERSION),
                new Line(-1, -1, 1, new double[] { 5, 300, 205, 300 }, 4, fill, 14, true, Annotation.PM_SQUARE, 40, ZOOM_X, ZOOM_Y, page, SRC_W, SRC_H, VERSION),
                new Rectangle(-1, -1, 0, new double[] { 10, 20, 30, 40 }, red, fill, 1.5, false, true, 60, ZOOM_X, ZOOM_Y, page, SRC_W, SRC_H, VERSION),
                new Ellipse(-1, -1, 0, new double[] { 50, 60, 150, 120 }, blue, fill, 2, 70, ZOOM_X, ZOOM_Y, page, SRC_W, SRC_H, VERSION),
                new Arrow(-1, -1, 0, new double[] { 200, 210, 260, 250 }, red, 4, 90, ZOOM_X, ZOOM_Y, page, SRC_W, SRC_H, VERSION),
                new Crescendo(-1, -1, 0, new double[] { 300, 400, 420, 430 }, blue, 2, ZOOM_X, ZOOM_Y, page, SRC_W, SRC_H, VERSION, false),
                new Crescendo(-1, -1, 0, new double[] { 300, 450, 420, 480 }, blue, 2, ZOOM_X, ZOOM_Y, page, SRC_W, SRC_H, VERSION, true),
                new PianoStaff(-1, -1, 1, new double[] { 20, 500, 580, 640 }, ZOOM_X, ZOOM_Y, page, SRC_W, SRC_H, VERSION),
                new TextBox(-1, -1, 1, new double[] { 10, 20, 200, 80, 15, 25 }, blue, fill, red, 1.5, 2, 18, 1, "Softly\nthen loud", TextBox.TEXT_ALIGN_LEFT, true, 100, false, ZOOM_X, ZOOM_Y, 1.25, page, SRC_W, SRC_H, VERSION),
                new Stamp(-1, -1, 0, new double[] { 100, 200 }, fontStamp, 75, ZOOM_X, ZOOM_Y, page, SRC_W, SRC_H, VERSION),
                new Stamp(-1, -1, 1, new double[] { 300, 320 }, bitmapStamp, 100, ZOOM_X, ZOOM_Y, page, SRC_W, SRC_H, VERSION),
            };
        }

        /// <summary>
        /// Everything the database keeps of an annotation, as one comparable line.
        /// </summary>
        private static string Describe(Annotation a)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(a.GetType().Name)
              .Append(" type=").Append(a.Type)
              .Append(" layer=").Append(a.Layer)
              .Append(" opacity=").Append(a.Opacity)
              .Append(" zoom=").Append(Num(a.ZoomX)).Append(',').Append(Num(a.ZoomY))
              .Append(" src=").Append(Num(a.SourcePageWidth)).Append('x').Append(Num(a.SourcePageHeight))
              .Append(" version=").Append(a.Version)
              .Append(" fore=").Append(a.ForeColor.ToString("X8"))
              .Append(" fill=").Append(a.FillColor.ToString("X8"))
              .Append(" width=").Append(Num(a.LineWidth));

            // Point order is kept, so a reader that reorders points fails the comparison.
            sb.Append(" points=").Append(string.Join(",", a.GetPointBuf().Select(Num)));

            if (a is DrawAnnotation draw)
            {
                sb.Append(" drawType=").Append(a.DrawType)
                  .Append(" penMode=").Append(draw.PenMode)
                  .Append(" highlight=").Append(draw.IsHighlight);
            }
            if (a is TextBox tb)
            {
                sb.Append(" text=").Append(tb.Text)
                  .Append(" textColor=").Append(tb.TextColor.ToString("X8"))
                  .Append(" border=").Append(tb.HasBorder).Append(',').Append(tb.BorderColor.ToString("X8")).Append(',').Append(Num(tb.BorderWidth))
                  .Append(" font=").Append(tb.FontFamily).Append(',').Append(tb.FontStyle).Append(',').Append(Num(tb.FontSize))
                  .Append(" align=").Append(tb.TextAlign)
                  .Append(" autosize=").Append(tb.IsAutosizing)
                  .Append(" spacing=").Append(Num(tb.LineSpacing));
            }
            if (a is Stamp stamp)
            {
                // A bitmap stamp is stored by file name and read back from the stamps folder.
                sb.Append(" image=").Append(stamp.Image.Type)
                  .Append(',').Append(Num(stamp.Image.Size))
                  .Append(',').Append(CommonUtils.GetFileName(stamp.Image.FilePath))
                  .Append(',').Append(stamp.Image.SymbolChar)
                  .Append(',').Append(stamp.Image.FontIndex)
                  .Append(',').Append(stamp.Image.Color.ToString("X8"));
            }
            return sb.ToString();
        }

        private static string Num(double d)
        {
            // "R" with the invariant culture prints 2.5 as "2.5" on any machine. A value that went
            // through a float prints differently, for example 0.1 becomes 0.10000000149011612.
            return d.ToString("R", CultureInfo.InvariantCulture);
        }

        [Fact]
        public void PdfAddedToASongReportsItsPageCountAndPageSizes()
        {
            string pdfPath = Path.Combine(_dir, "two-pages.pdf");
            // The first page is portrait and the second landscape, so a mix-up between width and
            // height would show up.
            WritePdf(pdfPath, new[] { "[0 0 612 792]", "[0 0 842 595]" });

            // What import stores as the file's page count.
            Assert.Equal(2, StorageUtils.GetNumPages(pdfPath, ""));

            // The size is taken from the written file; the fourth argument is the file's byte
            // length.
            SongFile file = new SongFile(pdfPath, 1, FilePath.FILE_TYPE_PDF, "1-2", new FileInfo(pdfPath).Length, 0, 2, 0);
            file.LocalPath = pdfPath;
            file.IsFromTablet = false;
            Song song = new Song();
            song.Title = "Two pages";
            // AddFile creates one PageInfo per page of the file, which gives the two pages checked
            // next.
            song.AddFile(file, false);
            Assert.Equal(2, song.Pages.Count);

            // The PDF is opened the way the page renderer opens it, which records the document id
            // on the file.
            SinglePageRenderer renderer = new SinglePageRenderer();
            bool needPassword = false;
            // An empty password is passed; needPassword comes back through ref and must stay false
            // for this unencrypted file.
            int documentId = renderer.LoadPdf(file, song, ref needPassword, "");
            try
            {
                Assert.True(documentId >= 0);
                Assert.False(needPassword);
                Assert.Equal(documentId, file.DocumentId);
                Assert.Equal(2, PdfLibrary.GetPdfPageCount(file));

                // Page sizes as FileManager.GetPageSize's PDF branch reads them for each page of
                // the song (GetPageSize itself cannot run here: its image branch names WPF's
                // BitmapFrame, which the JIT loads with the method).
                int[][] expected = { new[] { 612, 792 }, new[] { 842, 595 } };
                for (int i = 0; i < 2; i++)
                {
                    PageInfo info = song.GetPageInfo(i);
                    // GetPage maps the page's position within its file to a document page; with a
                    // single file, pages 0 and 1 map to 0 and 1.
                    int pageNum = info.File.GetPage(info.RelativePage);
                    Assert.Equal(i, pageNum);
                    Assert.Equal(expected[i][0], PdfLibrary.GetImageWidth(info.File, pageNum, info.Rotation));
                    Assert.Equal(expected[i][1], PdfLibrary.GetImageHeight(info.File, pageNum, info.Rotation));
                }

                // A rotation of 90 swaps the second page's sizes: 842x595 reads as 595 wide and
                // 842 high.
                Assert.Equal(595, PdfLibrary.GetImageWidth(file, 1, 90));
                Assert.Equal(842, PdfLibrary.GetImageHeight(file, 1, 90));
            }
            finally
            {
                // Clear runs even when an assertion fails, so the document is released, and the
                // check below shows it resets DocumentId.
                renderer.Clear();
            }

            Assert.Equal(SongFile.PDF_NOT_INITIALIZED, file.DocumentId);
        }

        /// <summary>
        /// Writes a minimal PDF whose pages have the given MediaBoxes, with a correct xref table.
        /// </summary>
        private static void WritePdf(string path, string[] mediaBoxes)
        {
            // Objects are numbered from 1 by list position: the catalog is 1, the page tree 2, and
            // pages from 3, matching the references built here.
            List<string> objects = new List<string>();
            objects.Add("<< /Type /Catalog /Pages 2 0 R >>");
            // With two boxes this gives "3 0 R 4 0 R".
            string kids = string.Join(" ", mediaBoxes.Select((m, i) => (3 + i) + " 0 R"));
            objects.Add("<< /Type /Pages /Kids [" + kids + "] /Count " + mediaBoxes.Length + " >>");
            foreach (string box in mediaBoxes)
            {
                objects.Add("<< /Type /Page /Parent 2 0 R /MediaBox " + box + " >>");
            }

            StringBuilder pdf = new StringBuilder("%PDF-1.4\n");
            List<int> offsets = new List<int>();
            for (int i = 0; i < objects.Count; i++)
            {
                // Each offset is taken before its object is appended. Character counts equal byte
                // counts because everything written is ASCII.
                offsets.Add(pdf.Length);
                pdf.Append(i + 1).Append(" 0 obj\n").Append(objects[i]).Append("\nendobj\n");
            }

            int xref = pdf.Length;
            // The xref subsection starts at object 0 and holds objects.Count + 1 entries, which is
            // 5 for two pages.
            pdf.Append("xref\n0 ").Append(objects.Count + 1).Append('\n');
            // Entry 0 is the head of the free list with generation 65535. Each entry is exactly 20
            // bytes, ending in a space and a newline.
            pdf.Append("0000000000 65535 f \n");
            foreach (int offset in offsets)
            {
                // D10 pads each offset to ten digits, the fixed width the xref table requires.
                pdf.Append(offset.ToString("D10")).Append(" 00000 n \n");
            }
            pdf.Append("trailer\n<< /Size ").Append(objects.Count + 1).Append(" /Root 1 0 R >>\n");
            // startxref gives the byte offset of the "xref" keyword recorded above.
            pdf.Append("startxref\n").Append(xref).Append("\n%%EOF\n");

            // ASCII writes one byte per character with no byte-order mark, so the recorded offsets
            // stay correct.
            System.IO.File.WriteAllText(path, pdf.ToString(), Encoding.ASCII);
        }
    }
}
