using System.Windows.Controls;

namespace SelbeVel
{
    /// <summary>
    /// A run of text placed on a page: its text, its paint and its position. X is the left edge
    /// and Y the bottom of the text's line box (Render puts the top at Y minus the measured
    /// height). OffsetX moves only the drawing, not X, so containers can inset their sections.
    /// </summary>
    public class TextWord
    {
        protected string _word;
        protected float _x;
        protected float _y;
        protected Paint _paint;
        private float _width = -1f;

        public TextWord(string word, float x, float y, Paint paint)
        {
            _word = word ?? "";
            _x = x;
            _y = y;
            _paint = paint;
        }

        public float OffsetX { get; set; }

        public float X => _x;

        public string Word => _word;

        /// <summary>
        /// The width of the text in its paint, measured once.
        /// </summary>
        public virtual float GetWidth()
        {
            if (_width < 0f)
            {
                _width = _paint == null ? 0f : _paint.MeasureWidth(_word);
            }
            return _width;
        }

        public virtual void Render(Canvas canvas)
        {
            if (_word.Length == 0 || _paint == null)
            {
                return;
            }
            TextBlock textBlock = new TextBlock();
            _paint.Apply(textBlock);
            textBlock.Text = _word;
            canvas.Children.Add(textBlock);
            Canvas.SetLeft(textBlock, _x + OffsetX);
            textBlock.Measure(new System.Windows.Size(canvas.Width, canvas.Height));
            Canvas.SetTop(textBlock, _y - textBlock.DesiredSize.Height);
        }

        public virtual void Offset(float dx, float dy)
        {
            _x += dx;
            _y += dy;
        }

        public override string ToString()
        {
            return _word;
        }
    }
}
