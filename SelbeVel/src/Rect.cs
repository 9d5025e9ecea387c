using System;

namespace SelbeVel
{
    /// <summary>
    /// An integer rectangle in the manner of android.graphics.Rect: four edges, with Width and
    /// Height as Right - Left and Bottom - Top. It is a class, not a struct, so PageInfo.Bounds can
    /// be null (no crop) and CommonUtils.RotateRect can fill a rectangle passed to it.
    /// Not to be confused with System.Windows.Rect, which it hides inside namespace SelbeVel.
    /// </summary>
    public class Rect
    {
        public Rect()
        {
        }

        public Rect(int left, int top, int right, int bottom)
        {
            Left = left;
            Top = top;
            Right = right;
            Bottom = bottom;
        }

        /// <summary>
        /// Copies the edges of other; a null other gives an empty rectangle.
        /// </summary>
        public Rect(Rect other)
        {
            if (other != null)
            {
                Left = other.Left;
                Top = other.Top;
                Right = other.Right;
                Bottom = other.Bottom;
            }
        }

        public int Left { get; set; }

        public int Top { get; set; }

        public int Right { get; set; }

        public int Bottom { get; set; }

        public int Width
        {
            get { return Right - Left; }
        }

        public int Height
        {
            get { return Bottom - Top; }
        }

        public override bool Equals(object obj)
        {
            Rect other = obj as Rect;
            return other != null && Left == other.Left && Top == other.Top && Right == other.Right && Bottom == other.Bottom;
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(Left, Top, Right, Bottom);
        }

        public override string ToString()
        {
            return "Rect(" + Left + ", " + Top + " - " + Right + ", " + Bottom + ")";
        }
    }
}
