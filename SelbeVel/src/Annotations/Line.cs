/*
 * Defines a straight-line annotation that keeps its own copy of its coordinate array, along with
 * static geometry helpers. LineMath builds a margin rectangle around a segment and computes dot
 * and cross products, distances, segment intersections and the splitting of segments at a
 * rectangle's edges. PolygonMath tests whether a point lies inside a polygon or an axis-aligned
 * rectangle. SplitLines builds on Intersection and PointIsInsideRect.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Shapes;

namespace SelbeVel.Annotations
{
    public class Line : DrawAnnotation
    {
        /// <summary>
        /// The line's own copy of the first numPoints values passed to the constructor.
        /// </summary>
        private double[] _points;
        private int _selectedPoint = 0;
        // Left at their default (null) rather than assigned, so constructing a line touches no
        // WPF type.
        private GeometryGroup _lineGroup;
        private Path _linePath;

        /// <summary>
        /// Copies the input so that later writes to the caller's array do not change this line.
        /// </summary>
        public Line(int id, int baseId, int layer, double[] points, int numPoints, int lineColor, double lineWidth, bool isHighlight, int penMode, int opacity, double zoomX, double zoomY, PageInfo info, double sourcePageWidth, double sourcePageHeight, int version)
            : base(id, baseId, layer, isHighlight ? 2 : 6, lineColor, lineWidth, isHighlight, penMode, opacity, zoomX, zoomY, info, sourcePageWidth, sourcePageHeight, version, 0)
        {
            if (numPoints == points.Length)
            {
                _points = (double[])(points.Clone());
            }
            else
            {
                _points = new double[numPoints];
                System.Array.Copy(points, 0, _points, 0, numPoints);
            }
        }

        /// <summary>
        /// The buffer must hold at least PointCount values; Array.Copy throws if it is too short.
        /// </summary>
        public override int FillPointBuf(double[] buf)
        {
            System.Array.Copy(_points, 0, buf, 0, _points.Length);
            return _points.Length;
        }

        /// <summary>
        /// Returns the internal array itself rather than a copy, so any writes to it change the
        /// line.
        /// </summary>
        public override double[] GetPointBuf()
        {
            return _points;
        }

        public override int PointCount => _points.Length;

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

        public override int FillColor { get => 0; set { } }
    }

    public class LineMath
    {
        /// <summary>
        /// Uses the first four values as a segment. The result is the four corners, as eight
        /// values, of a rectangle that extends rectMargin past each end and rectMargin to either
        /// side. Returns false when fewer than four values are given. For example, (0,0)-(10,0)
        /// with a margin of 2 gives (-2,2), (12,2), (12,-2), (-2,-2).
        /// </summary>
        public static bool GetBoundingRect(double[] linePoints, double rectMargin, double[] result)
        {
            if (linePoints.Length < 4)
                return false;

            var xa = linePoints[0];
            var ya = linePoints[1];
            var xb = linePoints[2];
            var yb = linePoints[3];

            // Swaps the endpoints so that xa <= xb. This makes the end extension below always push
            // the ends outward.
            if (xb < xa)
            {
                var tx = xa;
                xa = xb;
                xb = tx;
                var ty = ya;
                ya = yb;
                yb = ty;
            }

            var dy = yb - ya;
            // Because dx is taken as xa - xb, the pair (marginY, marginX) is a perpendicular
            // offset of length rectMargin. The same pair, applied as (marginX, marginY), moves
            // each endpoint outward along the line.
            var dx = xa - xb;

            var dist = Math.Sqrt(dx * dx + dy * dy);

            var marginY = (rectMargin * dy) / dist;
            var marginX = (rectMargin * dx) / dist;

            var deltaX = marginX;
            // For a vertical line the y extension uses rectMargin directly, signed by the line direction.
            var deltaY = marginX == 0 ? (dy < 0 ? -rectMargin : rectMargin) : marginY;

            xa += deltaX;
            ya -= deltaY;
            xb -= deltaX;
            yb += deltaY;

            result[0] = xa - marginY;
            result[1] = ya - marginX;
            result[2] = xb - marginY;
            result[3] = yb - marginX;
            result[4] = xb + marginY;
            result[5] = yb + marginX;
            result[6] = xa + marginY;
            result[7] = ya + marginX;

            return true;
        }

        /// <summary>
        /// Computes the dot product of p0→p1 and p1→p2. A positive result means p2 lies past p1
        /// when going from p0 toward p1.
        /// </summary>
        public static double DotProduct(double x0, double y0, double x1, double y1, double x2, double y2)
        {
            var dx10 = x1 - x0;
            var dy10 = y1 - y0;
            var dx21 = x2 - x1;
            var dy21 = y2 - y1;
            return (dx10 * dx21) + (dy10 * dy21);
        }

        /// <summary>
        /// Computes the z component of (p1 - p0) × (p2 - p0). Its sign tells which side of the line
        /// p0-p1 the point p2 lies on.
        /// </summary>
        public static double CrossProduct(double x0, double y0, double x1, double y1, double x2, double y2)
        {
            var dx10 = x1 - x0;
            var dy10 = y1 - y0;
            var dx20 = x2 - x0;
            var dy20 = y2 - y0;
            return (dx10 * dy20) - (dy10 * dx20);
        }

        public static double Distance(double[] pointA, double[] pointB)
        {
            var dx = pointA[0] - pointB[0];
            var dy = pointA[1] - pointB[1];
            return Math.Sqrt(dx * dx + dy * dy);
        }

        public static double Distance(double x1, double y1, double x2, double y2)
        {
            var dx = x1 - x2;
            var dy = y1 - y2;
            return Math.Sqrt((dx * dx) + (dy * dy));
        }

        /// <summary>
        /// Measures the distance from (x2,y2) to the line through p0 and p1. The cross product
        /// divided by the segment length gives the perpendicular distance. For a segment, a point
        /// beyond either end is measured to that endpoint instead. For example, segment
        /// (0,0)-(10,0) with point (13,4) gives 5.
        /// </summary>
        public static double LineToPointDistance(double x0, double y0, double x1, double y1, double x2, double y2, bool isSegment)
        {
            var dist = CrossProduct(x0, y0, x1, y1, x2, y2) / Distance(x0, y0, x1, y1);

            if (isSegment)
            {
                if (DotProduct(x0, y0, x1, y1, x2, y2) > 0)
                {
                    return Distance(x1, y1, x2, y2);
                }

                // Tests whether the point lies past the x0 end, by reversing the direction so that
                // p0 becomes the middle point.
                if (DotProduct(x1, y1, x0, y0, x2, y2) > 0)
                {
                    return Distance(x0, y0, x2, y2);
                }
            }

            return Math.Abs(dist);
        }

        /// <summary>
        /// Intersects segment 1-2 with segment 3-4, where uB is the parameter along 1-2 and uA the
        /// parameter along 3-4. Touching at an endpoint counts as a hit. For parallel or collinear
        /// segments the denominator is 0, giving NaN or infinity, so the range test fails and the
        /// method returns false. result is written only when it returns true.
        /// </summary>
        public static bool Intersection(double x1, double y1, double x2, double y2, double x3, double y3, double x4, double y4, double[] result)
        {
            var dx21 = x2 - x1;
            var dy21 = y2 - y1;
            var dx43 = x4 - x3;
            var dy43 = y4 - y3;
            var uA = ((-dy21 * (x1 - x3)) + (dx21 * (y1 - y3))) / ((-dx43 * dy21) + (dx21 * dy43));
            var uB = ((dx43 * (y1 - y3)) - (dy43 * (x1 - x3))) / ((-dx43 * dy21) + (dx21 * dy43));

            if ((uA >= 0 && uA <= 1) && (uB >= 0 && uB <= 1))
            {
                result[0] = x1 + (uB * dx21);
                result[1] = y1 + (uB * dy21);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Treats lines as segments of four values each and clips them against the rectangle
        /// (x1,y1)-(x2,y2), which must have x1 &lt;= x2 and y1 &lt;= y2. A segment lying fully
        /// inside is dropped. The parts outside the rectangle are written to newLines, which needs
        /// room for up to twice as many values as lines. Returns the number of values written.
        /// Trailing values that do not make a full segment are ignored.
        /// </summary>
        public static int SplitLines(double[] lines, double x1, double y1, double x2, double y2, double[] newLines)
        {
            var numLines = lines.Length;
            double[] pt = null;
            var offset = 0;

            for (var i = 0; i < numLines - 3; i += 4)
            {
                if (PolygonMath.PointIsInsideRect(lines[i], lines[i + 1], x1, y1, x2, y2))
                {
                    if (!PolygonMath.PointIsInsideRect(lines[i + 2], lines[i + 3], x1, y1, x2, y2))
                    {
                        // A single scratch point is allocated lazily and reused across all
                        // segments.
                        if (pt == null)
                            pt = new double[2];

                        // The rectangle edges are tried as left, top, right, bottom, and because
                        // || short-circuits, the first crossing found wins. When the start is
                        // inside and the end outside, only the piece from the crossing to the end
                        // is kept; if no crossing is found, nothing is written.
                        if (Intersection(lines[i], lines[i + 1], lines[i + 2], lines[i + 3], x1, y1, x1, y2, pt) ||
                             Intersection(lines[i], lines[i + 1], lines[i + 2], lines[i + 3], x1, y1, x2, y1, pt) ||
                             Intersection(lines[i], lines[i + 1], lines[i + 2], lines[i + 3], x2, y1, x2, y2, pt) ||
                             Intersection(lines[i], lines[i + 1], lines[i + 2], lines[i + 3], x2, y2, x1, y2, pt))
                        {
                            newLines[offset++] = pt[0];
                            newLines[offset++] = pt[1];
                            newLines[offset++] = lines[i + 2];
                            newLines[offset++] = lines[i + 3];
                        }
                    }

                    continue;
                }
                else
                {
                    if (pt == null)
                        pt = new double[2];

                    if (Intersection(lines[i], lines[i + 1], lines[i + 2], lines[i + 3], x1, y1, x1, y2, pt) ||
                        Intersection(lines[i], lines[i + 1], lines[i + 2], lines[i + 3], x1, y1, x2, y1, pt) ||
                        Intersection(lines[i], lines[i + 1], lines[i + 2], lines[i + 3], x2, y1, x2, y2, pt) ||
                        Intersection(lines[i], lines[i + 1], lines[i + 2], lines[i + 3], x2, y2, x1, y2, pt))
                    {
                        // The first crossing is saved because pt is overwritten by the next
                        // Intersection calls.
                        var pt1X = pt[0];
                        var pt1Y = pt[1];

                        // If the end is inside, the piece from the start to the crossing is kept.
                        // Otherwise the code looks for a second crossing from the first crossing
                        // to the end, skipping any edge the first crossing already lies on so the
                        // same point is not found again.
                        if (PolygonMath.PointIsInsideRect(lines[i + 2], lines[i + 3], x1, y1, x2, y2))
                        {
                            newLines[offset++] = lines[i];
                            newLines[offset++] = lines[i + 1];
                            newLines[offset++] = pt1X;
                            newLines[offset++] = pt1Y;
                        }
                        else if
                        ((pt1X != x1 &&
                            Intersection(pt1X, pt1Y, lines[i + 2], lines[i + 3], x1, y1, x1, y2, pt)) ||
                            (pt1Y != y1 &&
                             Intersection(pt1X, pt1Y, lines[i + 2], lines[i + 3], x1, y1, x2, y1, pt)) ||
                            (pt1X != x2 &&
                             Intersection(pt1X, pt1Y, lines[i + 2], lines[i + 3], x2, y1, x2, y2, pt)) ||
                             (pt1Y != y2 &&
                              Intersection(pt1X, pt1Y, lines[i + 2], lines[i + 3], x2, y2, x1, y2, pt)))
                        {
                            // Writes two pieces: start to first crossing, and second crossing to
                            // end. When the second crossing equals the end, only the first piece
                            // is written.
                            if ((lines[i + 2] != pt[0]) || (lines[i + 3] != pt[1]))
                            {
                                newLines[offset++] = lines[i];
                                newLines[offset++] = lines[i + 1];
                                newLines[offset++] = pt1X;
                                newLines[offset++] = pt1Y;
                                newLines[offset++] = pt[0];
                                newLines[offset++] = pt[1];
                                newLines[offset++] = lines[i + 2];
                                newLines[offset++] = lines[i + 3];
                            }
                            else
                            {
                                newLines[offset++] = lines[i];
                                newLines[offset++] = lines[i + 1];
                                newLines[offset++] = pt[0];
                                newLines[offset++] = pt[1];
                            }
                        }
                        else
                        {
                            //should never get here since it would mean
                            //the line no longer intersects the rect
                            Array.Copy(lines, i, newLines, offset, 4);
                            offset += 4;
                        }

                        continue;
                    }
                }

                // A segment that starts outside and crosses no edge is copied unchanged.
                Array.Copy(lines, i, newLines, offset, 4);
                offset += 4;
            }

            return offset;
        }
    }

    public class PolygonMath
    {
        /// <summary>
        /// Even-odd ray casting over vertices stored as x,y pairs. Each edge that straddles testy
        /// and crosses the horizontal ray to the right of the point flips the result. An empty
        /// array returns false.
        /// </summary>
        public static bool PointInPolygon(double[] vertices, double testx, double testy)
        {
            var nvert = vertices.Length / 2;
            var c = false;
            int i, j = 0;
            for (i = 0; i < nvert; ++i)
            {
                // For i = 0, j wraps to the last vertex, which closes the polygon.
                j = i == 0 ? nvert - 1 : i - 1;
                // The straddle test comes first and guarantees the two y values differ, so the
                // division that follows never divides by zero.
                if (((vertices[i * 2 + 1] > testy) != (vertices[j * 2 + 1] > testy)) && (testx < ((vertices[j * 2] - vertices[i * 2]) * (testy - vertices[i * 2 + 1]) / (vertices[j * 2 + 1] - vertices[i * 2 + 1]) + vertices[i * 2])))
                    c = !c;
            }
            return c;
        }

        /// <summary>
        /// The bounds are inclusive and assume rectx1 &lt;= rectx2 and recty1 &lt;= recty2; with
        /// reversed corners it always returns false.
        /// </summary>
        public static bool PointIsInsideRect(double x, double y, double rectx1, double recty1, double rectx2, double recty2)
        {
            return x >= rectx1 && x <= rectx2 && y >= recty1 && y <= recty2;
        }

        /// <summary>
        /// Same inclusive test as the other overload, but reads the bounds from a WPF Rect.
        /// </summary>
        public static bool PointIsInsideRect(double x, double y, Rect rect)
        {
            return x >= rect.Left && x <= rect.Right && y >= rect.Top && y <= rect.Bottom;
        }
    }
}
