namespace SelbeVel.Annotations
{
    /// <summary>
    /// Crescendo or decrescendo hairpin, drawn inside its bounding rectangle: a crescendo opens
    /// from the middle of the left edge to the right corners, a decrescendo the other way. Its
    /// buffer holds four values: Left, Top, Right, Bottom. It has no opacity of its own (always
    /// 100). Stored as a shape (TYPE_SHAPE) with DrawType SHAPE_CRESCENDO or SHAPE_DECRESCENDO.
    /// </summary>
    public class Crescendo : DrawAnnotation
    {
        public RectD Rect { get; set; }

        public bool IsDecrescendo { get; private set; }

        public Crescendo(int id, int baseId, int layer, double[] points, int lineColor, double lineWidth, double zoomX, double zoomY, PageInfo info, double sourcePageWidth, double sourcePageHeight, int version, bool decrescendo)
            : base(id, baseId, layer, TYPE_SHAPE, lineColor, lineWidth, false, PM_BUTT, 100, zoomX, zoomY, info, sourcePageWidth, sourcePageHeight, version, decrescendo ? SHAPE_DECRESCENDO : SHAPE_CRESCENDO)
        {
            IsDecrescendo = decrescendo;
            Rect = new RectD(points[0], points[1], points[2], points[3]);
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

        public override int FillColor { get => 0; set { } }
    }
}
