namespace SelbeVel.Annotations
{
    /// <summary>
    /// Arrow shape: a straight line with a head at its end. Its buffer holds four values: the
    /// start X, Y, then the end (the head) X, Y. Stored as a shape (TYPE_SHAPE) with DrawType
    /// SHAPE_ARROW.
    /// </summary>
    public class Arrow : DrawAnnotation
    {
        private double[] _points = new double[4];

        public Arrow(int id, int baseId, int layer, double[] points, int lineColor, double lineWidth, int opacity, double zoomX, double zoomY, PageInfo info, double sourcePageWidth, double sourcePageHeight, int version)
            : base(id, baseId, layer, TYPE_SHAPE, lineColor, lineWidth, false, PM_BUTT, opacity, zoomX, zoomY, info, sourcePageWidth, sourcePageHeight, version, SHAPE_ARROW)
        {
            // Only the first four values are taken, so the reader's longer shared buffer can be
            // passed; a shorter buffer throws.
            System.Array.Copy(points, 0, _points, 0, 4);
        }

        public override int FillPointBuf(double[] buf)
        {
            System.Array.Copy(_points, 0, buf, 0, 4);
            return 4;
        }

        public override int PointCount => 4;

        /// <summary>
        /// Arrows have no fill: reads give 0 and writes are ignored.
        /// </summary>
        public override int FillColor { get => 0; set { } }
    }
}
