namespace SelbeVel.Annotations
{
    /// <summary>
    /// A rectangle with double edges, in the manner of android.graphics.RectF: the constructor
    /// takes Left, Top, Right, Bottom (not x, y, width, height as System.Windows.Rect does), and
    /// Width and Height are Right - Left and Bottom - Top.
    /// </summary>
    public class RectD
    {
        public RectD(double left, double top, double right, double bottom)
        {
            Left = left;
            Top = top;
            Right = right;
            Bottom = bottom;
        }

        public double Left { get; set; }

        public double Top { get; set; }

        public double Right { get; set; }

        public double Bottom { get; set; }

        public double Width
        {
            get { return Right - Left; }
        }

        public double Height
        {
            get { return Bottom - Top; }
        }
    }
}
