/*
 * A mutable float rectangle whose edges are set directly or copied from another RectF.
 */
namespace SelbeVel
{
    /// <summary>
    /// A floating point rectangle in the manner of android.graphics.RectF: four edges.
    /// </summary>
    public class RectF
    {
        public RectF()
        {
        }

        public float Left { get; set; }

        public float Top { get; set; }

        public float Right { get; set; }

        public float Bottom { get; set; }

        public void Set(float left, float top, float right, float bottom)
        {
            Left = left;
            Top = top;
            Right = right;
            Bottom = bottom;
        }

        /// <summary>
        /// Copies all four edges, and other must not be null.
        /// </summary>
        public void Set(RectF other)
        {
            Left = other.Left;
            Top = other.Top;
            Right = other.Right;
            Bottom = other.Bottom;
        }

        public override string ToString()
        {
            return "RectF(" + Left + ", " + Top + ", " + Right + ", " + Bottom + ")";
        }
    }
}
