namespace SelbeVel.Annotations
{
    /// <summary>
    /// Ellipse shape, drawn inside its bounding rectangle. Like Rectangle, its buffer holds four
    /// values: Left, Top, Right, Bottom. Stored as a shape (TYPE_SHAPE) with DrawType
    /// SHAPE_ELLIPSE.
    /// </summary>
    public class Ellipse : DrawAnnotation
    {
        private int _fillColor = Colors.TRANSPARENT;
        public RectD Rect { get; set; }

        public Ellipse(int id, int baseId, int layer, double[] points, int lineColor, int fillColor, double lineWidth, int opacity, double zoomX, double zoomY, PageInfo info, double sourcePageWidth, double sourcePageHeight, int version)
            : base(id, baseId, layer, TYPE_SHAPE, lineColor, lineWidth, false, PM_BUTT, opacity, zoomX, zoomY, info, sourcePageWidth, sourcePageHeight, version, SHAPE_ELLIPSE)
        {
            // Reads points[0..3]; a longer buffer (the database reader's shared one) is fine.
            Rect = new RectD(points[0], points[1], points[2], points[3]);
            _fillColor = fillColor;
        }

        public override int FillPointBuf(double[] buf)
        {
            buf[0] = Rect.Left;
            buf[1] = Rect.Top;
            buf[2] = Rect.Right;
            buf[3] = Rect.Bottom;
            return 4;
        }

        public override int PointCount => 4;

        public override int FillColor
        {
            get => _fillColor;
            set
            {
                HasChanged |= _fillColor != value;
                _fillColor = value;
            }
        }
    }
}
