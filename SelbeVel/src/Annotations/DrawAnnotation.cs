namespace SelbeVel.Annotations
{
    /// <summary>
    /// Base of the annotations drawn with a pen: free-hand strokes (FreeForm) and the shapes
    /// (Line, Rectangle, Ellipse, Arrow, Crescendo, PianoStaff). It holds the line colour, the
    /// line width, the pen mode (one of Annotation.PM_*) and the paint the stroke is drawn with.
    /// The last constructor argument is the sub-type stored as DrawType: an HT_* value for
    /// highlights, a SHAPE_* value for shapes and a DRAW_TYPE_* value for page drawings; the
    /// database writes it to DrawAnnotations.DrawMode and the reader picks the class from it.
    /// </summary>
    public abstract class DrawAnnotation : Annotation
    {
        /// <summary>
        /// DrawType values of a page drawing (Type TYPE_PAGE_DRAW). Only these three carry a pen
        /// mode into the database.
        /// </summary>
        public const int DRAW_TYPE_PEN = 0;
        public const int DRAW_TYPE_MARKER = 1;
        public const int DRAW_TYPE_REMOVER = 2;

        protected int _lineColor;
        protected double _lineWidth;
        protected Paint _paint = new Paint();

        public DrawAnnotation(int id, int baseId, int layer, int type, int lineColor, double lineWidth, bool isHighlight, int penMode, int opacity, double zoomX, double zoomY, PageInfo info, double sourcePageWidth, double sourcePageHeight, int version, int highlightType)
            : base(id, baseId, layer, type, opacity, zoomX, zoomY, info, sourcePageWidth, sourcePageHeight, version)
        {
            _lineColor = lineColor;
            _lineWidth = lineWidth;
            IsHighlight = isHighlight;
            PenMode = penMode;
            DrawType = highlightType;

            // The paint carries the line colour with the annotation's opacity as its alpha.
            _paint.Color = _lineColor;
            _paint.Alpha = Alpha;
        }

        public bool IsHighlight { get; set; }

        public int PenMode { get; protected set; }

        /// <summary>
        /// The line colour. In night mode only the stored colour changes, not the paint.
        /// </summary>
        public override int ForeColor
        {
            get => _lineColor;
            set
            {
                HasChanged |= _lineColor != value;
                _lineColor = value;

                if (!_nightMode)
                {
                    _paint.Color = _lineColor;
                    _paint.Alpha = Alpha;
                }
            }
        }

        public override double LineWidth
        {
            get { return _lineWidth; }
            set
            {
                HasChanged |= value != _lineWidth;
                _lineWidth = value;
            }
        }
    }
}
