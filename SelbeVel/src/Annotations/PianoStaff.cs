namespace SelbeVel.Annotations
{
    /// <summary>
    /// Piano grand staff (two five-line staves joined by a brace), drawn inside its bounding
    /// rectangle in black with a fixed line width; colour, width and opacity are not stored for
    /// it. Its buffer holds four values: Left, Top, Right, Bottom. Stored as a shape (TYPE_SHAPE)
    /// with DrawType SHAPE_PIANO_STAFF.
    /// </summary>
    public class PianoStaff : DrawAnnotation
    {
        private const double STAFF_LINE_WIDTH = 1;

        public RectD Rect { get; set; }

        public PianoStaff(int id, int baseId, int layer, double[] points, double zoomX, double zoomY, PageInfo info, double sourcePageWidth, double sourcePageHeight, int version)
            : base(id, baseId, layer, TYPE_SHAPE, Colors.BLACK, STAFF_LINE_WIDTH, false, PM_BUTT, 100, zoomX, zoomY, info, sourcePageWidth, sourcePageHeight, version, SHAPE_PIANO_STAFF)
        {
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
