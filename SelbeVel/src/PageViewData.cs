/*
 * Holds the view state of one displayed page: the song and page it shows, the rendered bitmap,
 * scale factors, sizes, zoom, offsets, rotation, annotations and a state of idle, sizing,
 * rendering or ready. The constructor and Reset give every property the same defaults, and SetData
 * copies every property from another instance. ScaledBounds is created in the constructor and
 * later changed in place by Reset and SetData, so both rely on it not being null.
 */
using System.Drawing;
using System.Windows.Media.Imaging;

namespace SelbeVel
{
    public class PageViewData
    {
        #region Constructor
        /// <summary>
        /// These defaults must stay in step with Reset, which assigns the same values.
        /// </summary>
        public PageViewData()
        {
            Song = null;
            SongIndex = -1;
            AbsolutePage = 0;
            RelativePage = 0;
            Bitmap = null;
            SourceScaleX = 1.0;
            SourceScaleY = 1.0;
            Error = false;
            // RawDocSize stays null until a size is assigned.
            _rawDocSize = null;
            _scaledSize.X = 0;
            _scaledSize.Y = 0;
            ScaledBounds = new RectF();
            Zoom = 1.0;
            OffsetX = 0;
            OffsetY = 0;
            State = DataState.Idle;
            Annotations = null;
            AnnotationsIndex = 0;
            Rotation = 0;
            CheckedForLinks = false;
        }
        #endregion

        #region Properties
        public Song Song { get; set; }
        public int SongIndex { get; set; }
        public int AbsolutePage { get; set; }
        public int RelativePage { get; set; }
        public System.Windows.Media.Imaging.BitmapSource Bitmap { get; set; }
        public double SourceScaleX { get; set; }
        public double SourceScaleY { get; set; }
        public bool Error { get; set; }
        public NPointF RawDocSize
        {
            get { return _rawDocSize; }
            set { _rawDocSize = value; }
        }
        public System.Drawing.Point ScaledSize
        {
            get { return _scaledSize; }
            set { _scaledSize = value; }
        }
        public RectF ScaledBounds { get; set; }
        public double Zoom { get; set; }
        public int OffsetX { get; set; }
        public int OffsetY { get; set; }

        public PageViewData.DataState State { get; set; }

        public enum DataState
        {
            Idle,
            Sizing,
            Rendering,
            // The bitmap is rendered and can be shown.
            Ready
        }

        public AnnotationLayerList Annotations
        {
            get;
            set; 
        }

        public int AnnotationsIndex
        {
            get;
            set;
        }

        public int Rotation
        {
            get;
            set;
        }

        public bool CheckedForLinks
        {
            get;
            set;
        }
        #endregion

        #region Methods
        /// <summary>
        /// Returns the instance to its constructed defaults, except that ScaledBounds and the
        /// scaled size are zeroed in place rather than replaced.
        /// </summary>
        public void Reset()
        {
            Song = null;
            SongIndex = -1;
            AbsolutePage = 0;
            RelativePage = 0;
            Bitmap = null;
            SourceScaleX = 1.0;
            SourceScaleY = 1.0;
            Error = false;
            _rawDocSize = null;
            _scaledSize.X = 0;
            _scaledSize.Y = 0;
            ScaledBounds.Set(0, 0, 0, 0);
            Zoom = 1.0;
            OffsetX = 0;
            OffsetY = 0;
            this.State = DataState.Idle;
            this.Annotations = null;
            AnnotationsIndex = 0;
            Rotation = 0;
            CheckedForLinks = false;
        }

        /// <summary>
        /// data must not be null. RawDocSize becomes a new NPointF object rather than data's, and
        /// ScaledBounds keeps its own object and only takes data's values. Song, Bitmap and
        /// Annotations end up referring to the same objects as data.
        /// </summary>
        public void SetData(PageViewData data)
        {
            this.Song = data.Song;
            this.SongIndex = data.SongIndex;
            this.AbsolutePage = data.AbsolutePage;
            this.RelativePage = data.RelativePage; 
            this.Bitmap = data.Bitmap;
            this.SourceScaleX = data.SourceScaleX;
            this.SourceScaleY = data.SourceScaleY;
            this.Error = data.Error;
            this.RawDocSize = new NPointF(data.RawDocSize);
            this.ScaledSize = data.ScaledSize;
            this.ScaledBounds.Set(data.ScaledBounds);
            this.Zoom = data.Zoom;
            this.OffsetX = data.OffsetX;
            this.OffsetY = data.OffsetY;
            this.State = data.State;
            this.Annotations = data.Annotations;
            this.AnnotationsIndex = data.AnnotationsIndex;
            this.Rotation = data.Rotation;
            this.CheckedForLinks = data.CheckedForLinks;
        }

        #endregion

        #region Fields
        private NPointF _rawDocSize;
        /// <summary>
        /// System.Drawing.Point is a struct, so Reset can zero X and Y on this field directly,
        /// while the ScaledSize property hands out copies.
        /// </summary>
        private System.Drawing.Point _scaledSize;
        #endregion
    }


}
