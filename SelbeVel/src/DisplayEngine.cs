using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace SelbeVel
{
    /// <summary>
    /// How the pages are laid out in the view. Only single pages (one page at a time) exist.
    /// </summary>
    public enum AdapterType
    {
        SinglePage
    }

    /// <summary>
    /// What the display engine keeps between renders: the page data per absolute page (position),
    /// the positions whose render failed, the built text documents per file and the files that
    /// failed to build, plus the crop and zoom switches. The renderers use DocumentMap, ErrorMap
    /// and IsValidFile from the engine's render thread only.
    /// </summary>
    public class DataCache
    {
        private readonly Dictionary<int, PageViewData> _pages = new Dictionary<int, PageViewData>();
        private readonly HashSet<int> _errorPages = new HashSet<int>();

        public DataCache()
        {
            AllowCrop = true;
            AllowZoom = true;
            DocumentMap = new Dictionary<SongFile, TextDocument>();
            ErrorMap = new Dictionary<SongFile, bool>();
        }

        /// <summary>
        /// Whether a page's stored crop is applied when it is rendered.
        /// </summary>
        public bool AllowCrop { get; set; }

        /// <summary>
        /// Whether a page's stored zoom is applied when it is shown (see DisplayEngine.GetZoom).
        /// </summary>
        public bool AllowZoom { get; private set; }

        public void SetAllowZoom(bool allowZoom)
        {
            AllowZoom = allowZoom;
        }

        public Dictionary<SongFile, TextDocument> DocumentMap { get; private set; }

        public Dictionary<SongFile, bool> ErrorMap { get; private set; }

        /// <summary>
        /// False for a null file and for a file marked in ErrorMap (a text file that is missing).
        /// </summary>
        public bool IsValidFile(SongFile file)
        {
            bool error;
            return file != null && !(ErrorMap.TryGetValue(file, out error) && error);
        }

        /// <summary>
        /// Whether rendering the page at this position failed.
        /// </summary>
        public bool ErrorReported(int position)
        {
            lock (_pages)
            {
                return _errorPages.Contains(position);
            }
        }

        internal void ReportError(int position)
        {
            lock (_pages)
            {
                _errorPages.Add(position);
            }
        }

        internal PageViewData Get(int position)
        {
            lock (_pages)
            {
                PageViewData data;
                _pages.TryGetValue(position, out data);
                return data;
            }
        }

        internal void Put(int position, PageViewData data)
        {
            lock (_pages)
            {
                _pages[position] = data;
            }
        }

        /// <summary>
        /// Forgets every page but the one at keepPosition, so their bitmaps can be freed; they
        /// are rendered again when next needed.
        /// </summary>
        internal void RemoveAllExcept(int keepPosition)
        {
            lock (_pages)
            {
                PageViewData keep;
                bool found = _pages.TryGetValue(keepPosition, out keep);
                _pages.Clear();
                if (found)
                {
                    _pages[keepPosition] = keep;
                }
            }
        }

        /// <summary>
        /// Forgets all pages and page errors.
        /// </summary>
        internal void ClearPages()
        {
            lock (_pages)
            {
                _pages.Clear();
                _errorPages.Clear();
            }
        }

        /// <summary>
        /// Forgets the built text documents and the file errors; only on the render thread.
        /// </summary>
        internal void ClearDocuments()
        {
            DocumentMap.Clear();
            ErrorMap.Clear();
        }
    }

    /// <summary>
    /// Renders the pages of the active setlist (for the Companion's song editor, a setlist of the
    /// one song being edited) and hands them to the view through its adapters. Positions are
    /// absolute pages of the active setlist. Each page is rendered by the renderer for its file
    /// type: PDF pages through SinglePageRenderer (PdfLibrary), images through
    /// ImageFileRenderer, text and ChordPro files through TextFileRenderer. Renders run one after
    /// another on a background task; the finished page data is handed back on the view's
    /// dispatcher, which calls OnPageRendered.
    /// </summary>
    public abstract class DisplayEngine
    {
        /// <summary>
        /// Largest page size a PDF page is rendered at (SinglePageRenderer's size).
        /// </summary>
        private static readonly System.Drawing.Point SCREEN_SIZE = new System.Drawing.Point(900, 1200);

        protected MobileSheetsCommonApp _app;
        protected AdapterType _adapterType = AdapterType.SinglePage;
        protected DependencyObject _root;
        protected Dispatcher _dispatcher;

        private readonly FileManager _fileManager;
        private readonly SinglePageRenderer _pdfRenderer = new SinglePageRenderer();
        private readonly BitmapRenderer _imageRenderer = new ImageFileRenderer();
        private readonly BitmapRenderer _textRenderer = new TextFileRenderer();

        private Task _renderQueue = Task.CompletedTask;
        // Raised whenever the cached pages are dropped; renders started before are discarded.
        private volatile int _generation;
        private int _pagesBefore = 1;
        private int _pagesAfter = 1;

        protected DisplayEngine(MobileSheetsCommonApp app)
        {
            _app = app;
            // Initialize replaces this with the dispatcher of the element the pages are shown in.
            _dispatcher = Dispatcher.CurrentDispatcher;
            _fileManager = new FileManager(app);
            SetlistController = new SetlistController(app);
            DataCache = new DataCache();
        }

        public SetlistController SetlistController { get; private set; }

        public DataCache DataCache { get; private set; }

        /// <summary>
        /// The view element that shows the pages.
        /// </summary>
        public SinglePageAdapter Adapter { get; protected set; }

        /// <summary>
        /// Makes the page views for the Adapter.
        /// </summary>
        public PageAdapter PageAdapter { get; protected set; }

        public Setlist ActiveSetlist
        {
            get { return SetlistController.ActiveSetlist; }
        }

        public Song CurrentSong
        {
            get { return SetlistController.CurSong; }
        }

        /// <summary>
        /// The absolute page shown now.
        /// </summary>
        public int CurrentPosition
        {
            get { return SetlistController.AbsolutePageNum; }
        }

        /// <summary>
        /// Remembers the element the pages are shown in and its dispatcher, then sets up the
        /// default adapter when asked to.
        /// </summary>
        public virtual void Initialize(bool loadDefaultAdapter, DependencyObject root)
        {
            _root = root;
            _dispatcher = root != null ? root.Dispatcher : Dispatcher.CurrentDispatcher;

            if (loadDefaultAdapter)
            {
                LoadDefaultAdapter();
            }
        }

        /// <summary>
        /// Sets _adapterType and the adapters (SetAdapter) the engine starts with.
        /// </summary>
        protected abstract void LoadDefaultAdapter();

        /// <summary>
        /// How many pages before and after the shown one are rendered ahead.
        /// </summary>
        public void SetPagesToRender(int pagesBefore, int pagesAfter)
        {
            _pagesBefore = Math.Max(0, pagesBefore);
            _pagesAfter = Math.Max(0, pagesAfter);
        }

        public Song GetSong(int songIndex)
        {
            return SetlistController.GetSong(songIndex);
        }

        public int GetSongIndex(int position)
        {
            return SetlistController.GetSongIndex(position);
        }

        /// <summary>
        /// The stored zoom of the song's page, or 1 when zoom is not allowed, the page is unknown
        /// or it has no zoom.
        /// </summary>
        public double GetZoom(Song song, int relativePage)
        {
            if (song == null || !DataCache.AllowZoom)
                return 1.0;

            PageInfo info = song.GetPageInfo(relativePage);
            if (info == null || info.PortraitZoom <= 0)
                return 1.0;

            return info.PortraitZoom;
        }

        /// <summary>
        /// The page data of the position, or null when it has not been asked for. Its State is
        /// Ready once the page is rendered.
        /// </summary>
        public PageViewData GetPageData(int position)
        {
            return DataCache.Get(position);
        }

        /// <summary>
        /// Called by a renderer when the page at this position cannot be rendered.
        /// </summary>
        public void PostRenderError(int absolutePage)
        {
            DataCache.ReportError(absolutePage);
        }

        /// <summary>
        /// Called by a renderer that ran out of memory: every cached page but the shown one is
        /// dropped.
        /// </summary>
        public void OnOutOfMemory()
        {
            DataCache.RemoveAllExcept(CurrentPosition);
            GC.Collect();
        }

        /// <summary>
        /// Called on the view's dispatcher when the page at this position has been rendered (its
        /// data is Ready) or has failed (ErrorReported).
        /// </summary>
        protected virtual void OnPageRendered(int position)
        {
        }

        /// <summary>
        /// Asks for the page at position and the pages around it (SetPagesToRender), the page at
        /// position first. Pages already asked for are not rendered again.
        /// </summary>
        protected void RenderPages(int position)
        {
            Setlist setlist = ActiveSetlist;
            if (setlist == null)
                return;

            double viewHeight = Adapter != null ? Adapter.ViewHeight : 0;
            int total = setlist.TotalPages;

            RequestRender(position, total, viewHeight);
            for (int i = 1; i <= Math.Max(_pagesBefore, _pagesAfter); i++)
            {
                if (i <= _pagesAfter)
                    RequestRender(position + i, total, viewHeight);
                if (i <= _pagesBefore)
                    RequestRender(position - i, total, viewHeight);
            }
        }

        /// <summary>
        /// Drops every rendered page, page error and built text document, and closes the PDFs the
        /// engine opened. Renders still running are discarded.
        /// </summary>
        protected void ClearPages()
        {
            _generation++;
            DataCache.ClearPages();
            // The renderers' own state is only touched on the render task.
            QueueOnRenderTask(() =>
            {
                DataCache.ClearDocuments();
                _pdfRenderer.Clear();
            });
        }

        private void RequestRender(int position, int total, double viewHeight)
        {
            if (position < 0 || position >= total || DataCache.Get(position) != null || DataCache.ErrorReported(position))
                return;

            int songIndex = GetSongIndex(position);
            Song song = GetSong(songIndex);
            if (song == null)
                return;

            int relativePage = ActiveSetlist.GetRelativePage(position);
            PageInfo info = song.GetPageInfo(relativePage);
            if (info == null || info.File == null)
            {
                DataCache.ReportError(position);
                return;
            }

            PageViewData data = new PageViewData();
            data.Song = song;
            data.SongIndex = songIndex;
            data.AbsolutePage = position;
            data.RelativePage = relativePage;
            data.Zoom = GetZoom(song, relativePage);
            data.State = PageViewData.DataState.Sizing;
            DataCache.Put(position, data);

            int generation = _generation;
            QueueOnRenderTask(() => RenderOnTask(data, info, viewHeight, generation));
        }

        private void QueueOnRenderTask(Action action)
        {
            lock (this)
            {
                _renderQueue = _renderQueue.ContinueWith(t => action(), TaskScheduler.Default);
            }
        }

        private void RenderOnTask(PageViewData data, PageInfo info, double viewHeight, int generation)
        {
            if (generation != _generation)
                return;

            BitmapSource bitmap = null;
            try
            {
                data.State = PageViewData.DataState.Rendering;
                bitmap = RenderBitmap(data, info, viewHeight);

                // The view uses the bitmap on its own thread. Bitmaps made on the dispatcher's
                // thread (text pages) can stay as they are; CheckAccess comes first, since reading
                // IsFrozen of such a bitmap here throws.
                if (bitmap != null && bitmap.CheckAccess() && !bitmap.IsFrozen && bitmap.CanFreeze)
                    bitmap.Freeze();
            }
            catch (OutOfMemoryException)
            {
                bitmap = null;
                OnOutOfMemory();
            }
            catch (Exception)
            {
                bitmap = null;
            }

            if (_dispatcher != null)
            {
                BitmapSource result = bitmap;
                _dispatcher.BeginInvoke(new Action(() => OnRenderFinished(data, result, generation)));
            }
        }

        private void OnRenderFinished(PageViewData data, BitmapSource bitmap, int generation)
        {
            if (generation != _generation)
                return;

            if (bitmap == null)
            {
                data.Error = true;
                DataCache.ReportError(data.AbsolutePage);
            }
            else
            {
                data.Bitmap = bitmap;
                data.ScaledSize = new System.Drawing.Point(bitmap.PixelWidth, bitmap.PixelHeight);
                data.State = PageViewData.DataState.Ready;
            }

            OnPageRendered(data.AbsolutePage);
        }

        /// <summary>
        /// Picks the renderer for the page's file type. Fills RawDocSize (the page's own size) and
        /// SourceScaleX/Y (the scale the bitmap is rendered at) on the way. Null when the page
        /// cannot be rendered.
        /// </summary>
        private BitmapSource RenderBitmap(PageViewData data, PageInfo info, double viewHeight)
        {
            SongFile file = info.File;

            if (file.IsPdf)
            {
                // SinglePageRenderer loads the PDF (with the file's stored password) and renders
                // it rotated, shrunk to fit 900x1200.
                Point zoom;
                BitmapSource page = _pdfRenderer.RenderPage(data.Song, file, data.RelativePage, out zoom);
                if (page == null || zoom.X <= 0 || zoom.Y <= 0)
                    return null;

                data.RawDocSize = new NPointF(page.PixelWidth / zoom.X, page.PixelHeight / zoom.Y);
                data.SourceScaleX = zoom.X;
                data.SourceScaleY = zoom.Y;

                // Crop bounds are stored in unscaled page pixels with inclusive right and bottom
                // edges, as the image renderer reads them.
                if (info.IsCropped && DataCache.AllowCrop)
                {
                    WriteableBitmap source = page as WriteableBitmap ?? new WriteableBitmap(page);
                    WriteableBitmap cropped = source.Crop(
                        (int)(info.Bounds.Left * zoom.X),
                        (int)(info.Bounds.Top * zoom.Y),
                        (int)((info.Bounds.Width + 1) * zoom.X),
                        (int)((info.Bounds.Height + 1) * zoom.Y));
                    if (cropped != null)
                        page = cropped;
                }

                return page;
            }

            BitmapRenderer renderer = null;
            if (file.IsImage)
                renderer = _imageRenderer;
            else if (file.IsText || file.IsChordPro)
                renderer = _textRenderer;

            if (renderer == null)
                return null;

            NPointF size = _fileManager.GetPageSize(info, SCREEN_SIZE);
            if (size == null || size.X <= 0 || size.Y <= 0)
                return null;

            data.RawDocSize = size;

            // Pages taller than the view are rendered at the view's height.
            double scale = viewHeight > 0 && size.Y > viewHeight ? viewHeight / size.Y : 1.0;
            data.SourceScaleX = scale;
            data.SourceScaleY = scale;

            return renderer.Render(this, data, file);
        }
    }
}
