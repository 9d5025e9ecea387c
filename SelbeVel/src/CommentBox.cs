/*
 * Wraps a run of positioned TextWord sections in an outlined box. The constructor measures the run
 * once, sizing the box and shifting every section right by the margin. Render draws the sections
 * and then a black one-pixel rectangle around them. Offset moves the sections along with the box
 * so they stay aligned.
 */
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Collections.Generic;

namespace SelbeVel {
    public class CommentBox : TextWord {
        private List<TextWord> _sections;
        private float _totalWidth;
        private float _totalHeight;
        private float _boxWidthMargin;
        private float _boxHeightMargin;
        float _largestHeight;

        public CommentBox(List<TextWord> sections, float x, float y, Paint paint, float boxMargin)
            : base("", x, y, paint) {
            _sections = sections;
            _boxWidthMargin = boxMargin;

            // Vertical padding is 70% of the horizontal one, so a margin of 10 gives 7 above and
            // below the text.
            _boxHeightMargin = 0.7f * boxMargin;

            CalculateSize();
        }

        protected void CalculateSize() {
            float width = 0;
            _largestHeight = 0;
            if (_sections.Count > 0) {
                // Width spans from the first section's X to the last section's right edge, so
                // sections must be ordered left to right; X values 0 and 50 with a last width of
                // 20 give 70.
                width = _sections[_sections.Count - 1].X - _sections[0].X + _sections[_sections.Count - 1].GetWidth();

                foreach (TextWord word in _sections) {
                    float wordWidth;
                    float wordHeight;
                    // Heights are measured with this box's paint, not each section's own.
                    _paint.MeasureSize(word.Word, out wordWidth, out wordHeight);

                    if (wordHeight > _largestHeight) {
                        _largestHeight = wordHeight;
                    }

                    word.OffsetX = _boxWidthMargin;
                }
            }

            // With an empty list both sizes reduce to the margins alone.
            _totalWidth = width + _boxWidthMargin * 2;
            _totalHeight = _largestHeight + _boxHeightMargin * 2;
        }

        public override void Render(Canvas canvas) {
            foreach (TextWord word in _sections) {
                word.Render(canvas);
            }

            var rectangle = new System.Windows.Shapes.Rectangle();
            rectangle.Width = _totalWidth;
            rectangle.Height = _totalHeight;
            rectangle.Stroke = Brushes.Black;
            rectangle.StrokeThickness = 1;
            canvas.Children.Add(rectangle);
            Canvas.SetLeft(rectangle, _x);
            rectangle.Measure(new System.Windows.Size(canvas.Width, canvas.Height));
            // Y is the text baseline, so the top is raised by the tallest text plus the top
            // padding.
            Canvas.SetTop(rectangle, _y - _largestHeight - _boxHeightMargin);
            rectangle.RenderTransform = canvas.RenderTransform;
        }

        public override void Offset(float dx, float dy) {
            foreach (TextWord word in _sections) {
                word.Offset(dx, dy);
            }

            base.Offset(dx, dy);
        }

        public override float GetWidth() {
            return _totalWidth;
        }
    }
}
