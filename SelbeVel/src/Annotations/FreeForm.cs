/*
 * Holds a freehand stroke as a list of point segments and converts it to and from one flat double
 * array. In that array, element 0 is a flag that is 1 when every segment carries its own width.
 * After it, each segment is written as a value count, a width and then that many coordinate
 * values. The constructor parses this layout, FillPointBuf and GetPointBuf write it back, and
 * PointCount gives its length. Setting ForeColor pushes the color into the shared paint unless
 * night mode is on, and fill color is ignored.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace SelbeVel.Annotations
{
    public class FreeForm : DrawAnnotation
    {
        /// <summary>
        /// Segments in stroke order. The encoding writes them in this same order.
        /// </summary>
        public List<PointSegment> Points { get; set; } = new List<PointSegment>();
        /// <summary>
        /// Set only by the constructor. When false, every segment takes the width of the first
        /// segment.
        /// </summary>
        public bool VariableWidth { get; private set; }

        private int _smoothAmount;

        const int SELECTION_OFFSET = 3;
        const int SMOOTH_NONE = 0;
        const int SMOOTH_MINOR = 1;
        const int SMOOTH_NORMAL = 2;
        const int SMOOTH_AGGRESSIVE = 3;

        private static int[] SMOOTH_DELTA = new int[] { SMOOTH_NONE, 2, 4, 8 };

        private bool _updateNeeded = true;

        /// <summary>
        /// Reads segments from offset 1 until the offset reaches numPoints. The do-while runs at
        /// least once, so points must hold at least one segment header.
        /// </summary>
        public FreeForm(int id, int baseId, int group, double[] points, int numPoints, int foreColor, double lineWidth, bool isHighlight, bool isDashed, int opacity, double zoomX, double zoomY, PageInfo info, double sourcePageWidth, double sourcePageHeight, int version)
            : base(id, baseId, group, isHighlight ? 2 : 1, foreColor, lineWidth, false, isDashed ? 3 : 1, opacity, zoomX, zoomY, info, sourcePageWidth, sourcePageHeight, version, isHighlight ? 2 : 0)
        {
            IsHighlight = isHighlight;

            // Turned on either by an explicit flag of 1 or by data that has version 0 and a source
            // page width of 0.
            VariableWidth = points[0] == 1 || (version == 0 && sourcePageWidth == 0);

            double size = -1;
            int offset = 1;

            do
            {
                int numPts = (int)points[offset];

                //indicates end of data
                if (numPts >= int.MaxValue)
                    break;

                // The first segment always supplies a width. Later segments supply one only in
                // variable-width mode; otherwise their width slot is read past but still counted
                // in the offset.
                if (size < 0 || VariableWidth)
                {
                    size = points[offset + 1];

                    // Out-of-range widths are replaced by 3. For example, a stored width of 500
                    // becomes 3, while 300 is kept.
                    if (size > 300)
                        size = 3;
                }

                var pointSegment = new PointSegment(size, numPts);
                System.Array.Copy(points, offset + 2, pointSegment.Points, 0, numPts);
                // Moves past the two header slots and the values just copied. For example, from
                // offset 1 a segment of 4 values puts the next header at 7.
                offset += numPts + 2;

                Points.Add(pointSegment);
            }
            while (offset < numPoints);

            _updateNeeded = true;
        }


        /// <summary>
        /// HasChanged is only ever raised here, never cleared. In night mode the new color is
        /// stored but the paint keeps its current color.
        /// </summary>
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
        /// Freehand strokes have no fill: the getter always returns 0 and the setter discards the
        /// value.
        /// </summary>
        public override int FillColor { get => 0; set { } }

        /// <summary>
        /// Writes into a buffer the caller supplies and returns how many slots were used. A segment
        /// that does not fit whole is skipped, but a later, smaller segment can still be written.
        /// buf[0] is written unconditionally, so the buffer must not be empty.
        /// </summary>
        public override int FillPointBuf(double[] buf)
        {
            buf[0] = VariableWidth ? 1 : 0;
            var offset = 1;

            foreach (var segment in Points)
            {
                if (offset + segment.NumPoints + 2 <= buf.Length)
                {
                    buf[offset++] = segment.NumPoints;
                    // Each segment's own width is written even when VariableWidth is false. On
                    // reading back, only the first of these widths is used.
                    buf[offset++] = segment.Size;
                    System.Array.Copy(segment.Points, 0, buf, offset, segment.NumPoints);
                    offset += segment.NumPoints;
                }
            }

            return offset;
        }

        /// <summary>
        /// Allocates exactly PointCount slots, so unlike FillPointBuf every segment always fits.
        /// </summary>
        public override double[] GetPointBuf()
        {
            var count = PointCount;
            var buf = new double[count];

            buf[0] = VariableWidth ? 1 : 0;
            var offset = 1;

            foreach (var segment in Points)
            {
                buf[offset++] = segment.NumPoints;
                buf[offset++] = segment.Size;
                System.Array.Copy(segment.Points, 0, buf, offset, segment.NumPoints);
                offset += segment.NumPoints;
            }

            return buf;
        }


        /// <summary>
        /// Equals one slot for the flag plus, per segment, its values and two header slots. For
        /// example, segments of 4 and 6 values give 1 + 6 + 8 = 15.
        /// </summary>
        public override int PointCount
        {
            get
            {
                var size = 1;
                foreach (var seg in Points)
                {
                    size += seg.NumPoints + 2;
                }
                return size;
            }
        }

        /// <summary>
        /// Only the first NumPoints entries of Points are encoded. After Resize the array can be
        /// longer than that.
        /// </summary>
        public class PointSegment
        {
            public double Size { get; set; }

            public double[] Points { get; set; }
            public int NumPoints { get; set; }

            public PointSegment() { }

            public PointSegment(double size, int numPoints)
            {
                Size = size;
                Points = new double[numPoints];
                NumPoints = numPoints;
            }

            /// <summary>
            /// Copies only the first NumPoints values. It takes a direct clone when the array holds
            /// exactly that many.
            /// </summary>
            public PointSegment(PointSegment segment, bool setPath)
            {
                Size = segment.Size;
                NumPoints = segment.NumPoints;

                if (segment.Points.Length == segment.NumPoints)
                {
                    Points = (double[])(segment.Points.Clone());
                }
                else
                {
                    Points = new double[segment.NumPoints];
                    System.Array.Copy(segment.Points, 0, Points, 0, segment.NumPoints);
                }
            }

            /// <summary>
            /// Replaces the array with a new, zero-filled one, which discards the previous values.
            /// </summary>
            public void Set(double size, int numPoints)
            {
                Size = size;
                Points = new double[numPoints];
                NumPoints = numPoints;
            }

            /// <summary>
            /// Only ever grows the array and keeps the existing values. NumPoints is left
            /// unchanged, so the extra slots are not encoded until the caller updates it.
            /// </summary>
            public void Resize(int newSize)
            {
                if (newSize > Points.Length)
                {
                    var newPts = new double[newSize];
                    System.Array.Copy(Points, 0, newPts, 0, Points.Length);
                    Points = newPts;
                }
            }
        }
    }
}
