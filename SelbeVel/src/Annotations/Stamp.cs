/*
 * Defines a stamp annotation placed at a single point, whose color and paint come from a
 * StampImage. The constructor scales the opacity into the image paint's alpha. The point is
 * encoded as two values.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace SelbeVel.Annotations
{
    public class Stamp : Annotation
    {
        public StampImage Image { get; set; }

        public NPointF Point { get; set; }

        private int _stampIndex = -1;
        private const int STAMP_OFFSET = 8;
        private int _stampSize = 100;
        private double _lastResizeX = -1;
        private Paint _paint;
        private int _color;

        public Stamp(int id, int baseId, int layer, double[] points, StampImage image, int opacity, double zoomX, double zoomY, PageInfo info, double sourcePageWidth, double sourcePageHeight, int version)
            : base(id, baseId, layer, 3, opacity, zoomX, zoomY, info, sourcePageWidth, sourcePageHeight, version)
        {
            Image = image;
            Point = new NPointF(points[0], points[1]);
            if (Image.Paint != null)
            {
                // Maps opacity to a 0-255 alpha. For example, 100 gives 255.005, rounded to 255,
                // and 50 gives 128. This is skipped when the image has no paint.
                Image.Paint.Alpha = (int)Math.Round(opacity * 2.55005);
            }
            // The color is read once here. Setting ForeColor later changes only this field, not
            // the image.
            _color = Image.Color;
        }

        /// <summary>
        /// Stamps report no line width and ignore any width that is set.
        /// </summary>
        public override double LineWidth { get => 0; set { } }

        public override int FillPointBuf(double[] buf)
        {
            buf[0] = Point.X;
            buf[1] = Point.Y;
            return 2;
        }

        public override int PointCount => 2;

        public override int ForeColor { get => _color; set => _color = value; }
        public override int FillColor { get => 0; set { } }

    }
}
