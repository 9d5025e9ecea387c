/*
 * Defines a rectangle annotation that keeps its bounds as a RectD built from four point values,
 * plus its own fill color, and writes the four edges back out. The color setters raise HasChanged
 * only when the value actually differs. Only the line color is pushed to the paint, and only
 * outside night mode.
 */
using System.Windows.Media;

namespace SelbeVel.Annotations
{
    public class Rectangle : DrawAnnotation
    {
        private int _fillColor = Colors.TRANSPARENT;
        public RectD Rect { get; set; }

        public Rectangle(int id, int baseId, int group, double[] points, int lineColor, int fillColor, double lineWidth, bool isHighlight, bool isDashed, int opacity, double zoomX, double zoomY, PageInfo info, double sourcePageWidth, double sourcePageHeight, int version)
            : base(id, baseId, group, isHighlight ? 2 : 6, lineColor, lineWidth, isHighlight, isDashed ? 3 : 0, opacity, zoomX, zoomY, info, sourcePageWidth, sourcePageHeight, version, 1)
        {
            // Needs at least four values; any extra values are ignored.
            Rect = new RectD(points[0], points[1], points[2], points[3]);
            _fillColor = fillColor;
        }

        /// <summary>
        /// Writes left, top, right, bottom; the buffer must hold four values.
        /// </summary>
        public override int FillPointBuf(double[] buf)
        {
            buf[0] = Rect.Left;
            buf[1] = Rect.Top;
            buf[2] = Rect.Right;
            buf[3] = Rect.Bottom;
            return 4;
        }

        public override int PointCount => 4;

        public override int ForeColor
        {
            get => _lineColor;
            set
            {
                HasChanged |= value != _lineColor;
                _lineColor = value;

                if (!_nightMode)
                {
                    _paint.Color = _lineColor;
                    _paint.Alpha = Alpha;
                }
            }
        }

        /// <summary>
        /// Only stores the value; no paint is updated here.
        /// </summary>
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
