namespace SelbeVel
{
    /// <summary>
    /// A floating point rectangle in the manner of android.graphics.RectF: four edges, with Width
    /// and Height as Right - Left and Bottom - Top.
    /// </summary>
    public class RectF
    {
        public RectF()
        {
        }

        public RectF(float left, float top, float right, float bottom)
        {
            Left = left;
            Top = top;
            Right = right;
            Bottom = bottom;
        }

        /// <summary>
        /// Copies the edges of other; a null other gives an empty rectangle.
        /// </summary>
        public RectF(RectF other)
        {
            if (other != null)
            {
                Set(other);
            }
        }

        public float Left { get; set; }

        public float Top { get; set; }

        public float Right { get; set; }

        public float Bottom { get; set; }

        public float Width
        {
            get { return Right - Left; }
        }

        public float Height
        {
            get { return Bottom - Top; }
        }

        public float CenterX
        {
            get { return (Left + Right) * 0.5f; }
        }

        public float CenterY
        {
            get { return (Top + Bottom) * 0.5f; }
        }

        public bool IsEmpty
        {
            get { return Left >= Right || Top >= Bottom; }
        }

        public void Set(float left, float top, float right, float bottom)
        {
            Left = left;
            Top = top;
            Right = right;
            Bottom = bottom;
        }

        public void Set(RectF other)
        {
            Left = other.Left;
            Top = other.Top;
            Right = other.Right;
            Bottom = other.Bottom;
        }

        public void Set(Rect other)
        {
            Left = other.Left;
            Top = other.Top;
            Right = other.Right;
            Bottom = other.Bottom;
        }

        public void SetEmpty()
        {
            Left = Top = Right = Bottom = 0;
        }

        public void Offset(float dx, float dy)
        {
            Left += dx;
            Right += dx;
            Top += dy;
            Bottom += dy;
        }

        /// <summary>
        /// Left and top edges are inside, right and bottom edges are not, as in Android.
        /// </summary>
        public bool Contains(float x, float y)
        {
            return Left < Right && Top < Bottom && x >= Left && x < Right && y >= Top && y < Bottom;
        }

        public override string ToString()
        {
            return "RectF(" + Left + ", " + Top + ", " + Right + ", " + Bottom + ")";
        }
    }
}
