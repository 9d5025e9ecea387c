/*
 * Stores a half-page split position as a fraction, paired with an Id that defaults to -1.
 */
using System;

namespace SelbeVel
{
    public class HalfPagePos
    {
        #region Constructor

        public HalfPagePos() { }

        public HalfPagePos(double position)
        {
            Pos = position;
        }

        public HalfPagePos(long id, double position)
        {
            Id = id;
            // Limits the value to the range 0.2 to 0.8, so 0.95 becomes 0.8 and 0.1 becomes 0.2.
            Pos = Math.Max(Math.Min(0.8, position), 0.2);
        }

        #endregion

        #region Clone
        public HalfPagePos Clone()
        {
            // Copies through the clamping constructor, so an out-of-range Pos is clamped in the
            // clone.
            return new HalfPagePos(Id, Pos);
        }
        #endregion

        #region Properties
        public long Id { get; set; } = -1;
        public double Pos { get; set; } = 0.5;
        #endregion
    }
}
