// Stand-in for the SpinningWheel library: a busy indicator control, an arc that turns endlessly.

using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace SpinningWheel
{
    /// <summary>
    /// Shows a three-quarter circle in the foreground colour that keeps turning while the control
    /// is loaded. It scales to whatever size it is given.
    /// </summary>
    public class SpinningWheel : UserControl
    {
        private readonly RotateTransform _rotation = new RotateTransform();

        public SpinningWheel()
        {
            // The arc is drawn on a 32 x 32 canvas and the Viewbox stretches it to the control.
            PathFigure figure = new PathFigure { StartPoint = new Point(16, 3) };
            figure.Segments.Add(new ArcSegment(new Point(3, 16), new Size(13, 13), 0, true, SweepDirection.Clockwise, true));

            Path arc = new Path
            {
                Data = new PathGeometry(new[] { figure }),
                StrokeThickness = 4,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round
            };
            arc.SetBinding(Shape.StrokeProperty, new Binding("Foreground") { Source = this });

            Canvas canvas = new Canvas
            {
                Width = 32,
                Height = 32,
                RenderTransform = _rotation,
                RenderTransformOrigin = new Point(0.5, 0.5)
            };
            canvas.Children.Add(arc);

            Content = new Viewbox { Child = canvas };
            Loaded += (s, e) => Start();
            Unloaded += (s, e) => _rotation.BeginAnimation(RotateTransform.AngleProperty, null);
        }

        private void Start()
        {
            DoubleAnimation turn = new DoubleAnimation(0, 360, new Duration(TimeSpan.FromSeconds(1)))
            {
                RepeatBehavior = RepeatBehavior.Forever
            };
            _rotation.BeginAnimation(RotateTransform.AngleProperty, turn);
        }
    }
}
