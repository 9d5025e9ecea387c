/*
 * Event object whose GetX and GetY both always return 0.
 */
namespace SelbeVel
{
    public class MotionEvent
    {
        public float GetX()
        {
            return 0;
        }

        public float GetY()
        {
            return 0;
        }
    }
}
