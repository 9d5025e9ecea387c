/*
 * Keeps the display settings of one song page: relative and absolute page numbers, crop bounds,
 * separate zoom and pan for portrait and landscape, half-page offsets, rotation, beats per page,
 * the source file, and its bookmark and annotations. The copy constructor builds an independent
 * page, cloning the bookmark, half-page position and annotation layers, while Set overwrites an
 * existing page and shares those three objects with the source. Both copy the bounds into a new
 * Rect and share the SongFile.
 */
using System.IO;
using System.Windows;

namespace SelbeVel
{
    public class PageInfo
    {
        protected int _relativePage;
        protected int _absolutePage;
        protected Bookmark _bookmark;
        protected AnnotationLayerList _annotations;
        protected Rect _bounds;
        /// <summary>
        /// Zoom 100 with zero pan is the neutral state that IsZoomedOrPanned tests against; each
        /// orientation keeps its own values.
        /// </summary>
        protected double _portraitZoom = 100;
        protected double _portraitPanX;
        protected double _portraitPanY;
        protected double _landscapeZoom = 100;
        protected double _landscapePanX;
        protected double _landscapePanY;
        protected int _firstHalfOffsetY;
        protected int _secondHalfOffsetY;
        protected HalfPagePos _halfPagePos;
        protected int _rotation;
        protected int _fileIndex;
        protected int _beatsPerPage;
        protected SongFile _file;
        protected bool _boundsAreDirty;
        protected int _rotationNeeded;

        public PageInfo()
        {
        }

        public PageInfo(int relativePage, int absolutePage)
        {
            _relativePage = relativePage;
            _absolutePage = absolutePage;
        }

        /// <summary>
        /// A null annotation list stays null; otherwise deepCloneAnniotations is passed unchanged
        /// to AnnotationLayerList.Clone.
        /// </summary>
        public PageInfo(PageInfo page, bool deepCloneAnniotations = false)
        {
            _relativePage = page._relativePage;
            _absolutePage = page._absolutePage;
            _bookmark = page._bookmark == null ? null : page._bookmark.Clone();
            _halfPagePos = page._halfPagePos == null ? null : page._halfPagePos.Clone();
            _annotations = page._annotations?.Clone(deepCloneAnniotations);
            _bounds = page._bounds == null ? null : new Rect(page._bounds);

            _portraitZoom = page._portraitZoom;
            _portraitPanX = page._portraitPanX;
            _portraitPanY = page._portraitPanY;
            _landscapeZoom = page._landscapeZoom;
            _landscapePanX = page._landscapePanX;
            _landscapePanY = page._landscapePanY;
            _firstHalfOffsetY = page._firstHalfOffsetY;
            _secondHalfOffsetY = page._secondHalfOffsetY;
            _rotation = page._rotation;
            _fileIndex = page._fileIndex;
            _beatsPerPage = page._beatsPerPage;
            _file = page._file;
            _boundsAreDirty = page._boundsAreDirty;
            _rotationNeeded = page._rotationNeeded;
        }

        /// <summary>
        /// Bounds count as a crop once width or height is non-zero, so a zero-sized Rect means no
        /// crop.
        /// </summary>
        public bool IsCropped
        {
            get { return _bounds != null && (_bounds.Width != 0 || _bounds.Height != 0); }
        }

        /// <summary>
        /// Right and Bottom are compared with the last pixel index: for an 800 by 600 page the
        /// full-page crop is Left 0, Top 0, Right 799, Bottom 599.
        /// </summary>
        public bool IsCropFullPage(int pageWidth, int pageHeight)
        {
            return _bounds != null && _bounds.Left == 0 && _bounds.Top == 0 && _bounds.Right == pageWidth - 1 && _bounds.Bottom == pageHeight - 1;
        }

        /// <summary>
        /// Unlike the copy constructor, the bookmark, annotations and half-page position become
        /// shared references, so later edits through either page show in both.
        /// </summary>
        public void Set(PageInfo page)
        {
            _relativePage = page._relativePage;
            _absolutePage = page._absolutePage;
            _bookmark = page._bookmark;
            _annotations = page._annotations;
            _halfPagePos = page._halfPagePos;
            _bounds = page._bounds == null ? null : new Rect(page._bounds);

            _portraitZoom = page._portraitZoom;
            _portraitPanX = page._portraitPanX;
            _portraitPanY = page._portraitPanY;
            _landscapeZoom = page._landscapeZoom;
            _landscapePanX = page._landscapePanX;
            _landscapePanY = page._landscapePanY;
            _firstHalfOffsetY = page._firstHalfOffsetY;
            _secondHalfOffsetY = page._secondHalfOffsetY;
            _rotation = page._rotation;
            _fileIndex = page._fileIndex;
            _beatsPerPage = page._beatsPerPage;
            _file = page._file;
            _boundsAreDirty = page._boundsAreDirty;
            _rotationNeeded = page._rotationNeeded;
        }

        public bool IsZoomedOrPanned
        {
            // True if either orientation has a pan off zero or a zoom other than 100; portrait
            // zoom 100 with landscape zoom 150 gives true.
            get { return _landscapePanX != 0 || _landscapePanY != 0 || _portraitPanX != 0 || _portraitPanY != 0 || _portraitZoom != 100 || _landscapeZoom != 100; }
        }

        public int RelativePage { get { return _relativePage; } set { _relativePage = value; } }
        public int AbsolutePage { get { return _absolutePage; } set { _absolutePage = value; } }
        public Bookmark Bookmark { get { return _bookmark; } set { _bookmark = value; } }
        public HalfPagePos HalfPagePos { get { return _halfPagePos; } set { _halfPagePos = value; } }
        public AnnotationLayerList Annotations { get { return _annotations; } set { _annotations = value; } }
        public Rect Bounds { get { return _bounds; } set { _bounds = value; } }
        public double PortraitZoom { get { return _portraitZoom; } set { _portraitZoom = value; } }
        public double PortraitPanX { get { return _portraitPanX; } set { _portraitPanX = value; } }
        public double PortraitPanY { get { return _portraitPanY; } set { _portraitPanY = value; } }
        public double LandscapeZoom { get { return _landscapeZoom; } set { _landscapeZoom = value; } }
        public double LandscapePanX { get { return _landscapePanX; } set { _landscapePanX = value; } }
        public double LandscapePanY { get { return _landscapePanY; } set { _landscapePanY = value; } }
        public int FirstHalfOffsetY { get { return _firstHalfOffsetY; } set { _firstHalfOffsetY = value; } }
        public int SecondHalfOffsetY { get { return _secondHalfOffsetY; } set { _secondHalfOffsetY = value; } }
        public int Rotation { get { return _rotation; } set { _rotation = value; } }
        public int FileIndex { get { return _fileIndex; } set { _fileIndex = value; } }
        public int BeatsPerPage { get { return _beatsPerPage; } set { _beatsPerPage = value; } }
        public SongFile File { get { return _file; } set { _file = value; } }
        public bool BoundsAreDirty { get { return _boundsAreDirty; } set { _boundsAreDirty = value; } }
        public int RotationNeeded { get { return _rotationNeeded; } set { _rotationNeeded = value; } }
    }
}
