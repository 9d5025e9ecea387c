// Stand-in for the Xceed WPF Toolkit: IntegerUpDown, a spinner for whole numbers.

using System;
using System.Globalization;

namespace Xceed.Wpf.Toolkit
{
    /// <summary>
    /// Spinner for an int? value; the whole int range unless set otherwise, and a step of 1.
    /// </summary>
    public class IntegerUpDown : UpDownBase<int>
    {
        public IntegerUpDown()
            : base(int.MinValue, int.MaxValue, 1)
        {
        }

        protected override string Format(int value)
        {
            return value.ToString(CultureInfo.CurrentCulture);
        }

        protected override bool TryParse(string text, out int value)
        {
            return int.TryParse(text, NumberStyles.Integer, CultureInfo.CurrentCulture, out value);
        }

        protected override int Add(int value, int increment, int step)
        {
            return checked(value + increment * step);
        }
    }
}
