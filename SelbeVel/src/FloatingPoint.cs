/*
 * A mutable pair of float coordinates; the parameterless constructor leaves both X and Y at 0.
 */
namespace SelbeVel
{
    public class FloatingPoint
    {
        public FloatingPoint()
        {
        }

        public FloatingPoint(float x, float y)
        {
            _x = x;
            _y = y;
        }

        public float X
        {
            get { return _x; }
            set { _x = value; }
        }

        public float Y
        {
            get { return _y; }
            set { _y = value; }
        }

        private float _x;
        private float _y;
    }
}
