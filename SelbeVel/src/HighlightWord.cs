/*
 * Paints a translucent filled rectangle behind a run of TextWord sections. The constructor
 * measures the run once and shifts each section right by the margin. Render draws the rectangle
 * first, so the sections drawn after it appear on top. Offset moves the sections together with the
 * highlight.
 */
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Collections.Generic;

namespace SelbeVel {
    public class HighlightWord : TextWord {
        List<TextWord> _sections;
        Paint _highlightPaint;
        float _highlightWidth;
        float _highlightHeight;
        float _highlightMargin;
        float _largestHeight; //of word

        public HighlightWord(List<TextWord> sections, float x, float y, Paint paint, Paint highlightPaint, float highlightMargin)
            : base("", x, y, paint) {
            _sections = sections;

            _highlightPaint = highlightPaint;

            _highlightMargin = highlightMargin;

            CalculateHighlightSize();
        }

        protected void CalculateHighlightSize() {
            // The first and last sections are read without a check, so the list must hold at least
            // one section.
            float width = _sections[_sections.Count - 1].X - _sections[0].X + _sections[_sections.Count - 1].GetWidth();
            _largestHeight = 0f;

            foreach (TextWord word in _sections) {
                float wordWidth;
                float wordHeight;
                _paint.MeasureSize(word.Word, out wordWidth, out wordHeight);

                if (wordHeight > _largestHeight) {
                    _largestHeight = wordHeight;
                }

                word.OffsetX = _highlightMargin;
            }

            _highlightWidth = width + _highlightMargin * 2;
            // Only one margin is added here; Render adds the second, so with tallest text 16 and
            // margin 4 the drawn height is 16 + 4 + 4 = 24.
            _highlightHeight = _largestHeight + _highlightMargin;
        }

        public override void Render(Canvas canvas) {
            // With no highlight paint, only the sections are drawn.
            if (_highlightPaint != null){
                var rectangle = new System.Windows.Shapes.Rectangle();
                rectangle.Width = _highlightWidth;
                rectangle.Height = _highlightHeight + _highlightMargin;
                rectangle.Fill = _highlightPaint.Brush;
                // Alpha runs from 0 to 255 and is scaled to WPF's 0–1 opacity, so 128 gives about
                // 0.5.
                rectangle.Opacity = _highlightPaint.Alpha / 255d;
                rectangle.Stroke = null;
                canvas.Children.Add(rectangle);
                Canvas.SetLeft(rectangle, _x);
                rectangle.Measure(new System.Windows.Size(canvas.Width, canvas.Height));

                //we need to place it above the baseline
                Canvas.SetTop(rectangle, _y - _largestHeight - _highlightMargin);
                rectangle.RenderTransform = canvas.RenderTransform;
            }

            foreach (TextWord word in _sections) {
                word.Render(canvas);
            }
        }

        public override void Offset(float dx, float dy) {
            foreach (TextWord word in _sections) {
                word.Offset(dx, dy);
            }

            base.Offset(dx, dy);
        }

        /// <summary>
        /// Reports the padded highlight width rather than the bare text width.
        /// </summary>
        public override float GetWidth() {
            return _highlightWidth;
        }
    }
}
