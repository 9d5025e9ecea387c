/*
 * Draws one chord's full text on a WPF Canvas, optionally over a filled rectangle; the constructor
 * measures the text once and stores size plus margin, which Render and GetWidth both use.
 */
using System.Windows.Controls;
using System.Windows.Shapes;

namespace SelbeVel
{
	public class ChordWord : TextWord
	{
		private readonly Chord _chord;
		private readonly Paint _highlightPaint;
		private float _highlightWidth;
		private float _highlightHeight;
		private readonly float _highlightMargin;

		public ChordWord (Chord chord, float x, float y, Paint paint, Paint highlightPaint,
			float highlightMargin) :
			base (chord.FullText, x, y, paint)
		{
			_chord = chord;
			_highlightPaint = highlightPaint;
			_highlightMargin = highlightMargin;
			CalculateHighlightSize ();
		}

		protected void CalculateHighlightSize ()
		{
			_paint.MeasureSize (_word, out float cw, out float ch);
			_highlightWidth = cw + _highlightMargin;
			_highlightHeight = ch + _highlightMargin;
		}

		/// <summary>
		/// Removes the margin again, so layout sees only the measured text: text 30 wide with
		/// margin 2 gives _highlightWidth 32 and a width of 30.
		/// </summary>
		public override float GetWidth () { return _highlightWidth - _highlightMargin; }

		public override void Render (Canvas canvas)
		{
			TextBlock textBlock = new TextBlock ();
			_paint.Apply (textBlock);
			canvas.Children.Add (textBlock);
			textBlock.Text = _word;
			Canvas.SetLeft (textBlock, _x + OffsetX);
			textBlock.Measure (new System.Windows.Size (canvas.Width, canvas.Height));
			// The block is measured first so its top can sit its desired height above _y, which
			// makes _y the text's bottom edge.
			Canvas.SetTop (textBlock, _y - textBlock.DesiredSize.Height);
			// The rectangle is inserted before the text, so it is drawn behind it. Its alpha comes from
			// the paint's Alpha scaled from 0..255 to an opacity of 0..1.
			if (_highlightPaint != null) {
				Rectangle rect = new Rectangle ();
				// Adding the margin again gives text width plus two margins; with the left edge
				// moved back one margin, the rectangle overhangs the text by a margin on each
				// side.
				rect.Width = _highlightWidth + _highlightMargin;
				rect.Height = _highlightHeight + _highlightMargin;
				rect.Fill = _highlightPaint.Brush;
				rect.Opacity = _highlightPaint.Alpha / 255.0;
				rect.Stroke = null;
				canvas.Children.Insert (canvas.Children.IndexOf (textBlock), rect);
				Canvas.SetLeft (rect, _x - _highlightMargin + OffsetX);
				rect.Measure (new System.Windows.Size (canvas.Width, canvas.Height));
				Canvas.SetTop (rect, _y - textBlock.DesiredSize.Height - _highlightMargin);
			}
		}

		public Chord Chord { get { return _chord; } }
	}
}
