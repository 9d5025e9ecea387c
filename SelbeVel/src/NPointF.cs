namespace SelbeVel
{
    /// <summary>
    /// A mutable point with double coordinates. It is a class, unlike System.Windows.Point, so it
    /// can be null (FileManager.GetPageSize returns null for an unknown size) and can be changed
    /// in place through a shared reference (Annotation.CenterPoint).
    /// </summary>
    public class NPointF
    {
        public NPointF()
        {
        }

        public NPointF(double x, double y)
        {
            X = x;
            Y = y;
        }

        /// <summary>
        /// Copies other; a null other gives (0, 0).
        /// </summary>
        public NPointF(NPointF other)
        {
            if (other != null)
            {
                X = other.X;
                Y = other.Y;
            }
        }

        public double X { get; set; }

        public double Y { get; set; }

        public override string ToString()
        {
            return "NPointF(" + X + ", " + Y + ")";
        }
    }
}
