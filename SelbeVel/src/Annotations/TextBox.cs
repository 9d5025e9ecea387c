/*
 * Defines a text annotation that holds a box rectangle, a separate text anchor point, the text
 * split into lines, and its font, color, border and alignment settings. It is encoded as six
 * values: the box's left, top, right and bottom, then the anchor's x and y. Most setters raise
 * HasChanged only on a real change; Text, FontFamily and FontStyle raise it on every set.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.TextFormatting;

namespace SelbeVel.Annotations
{
    public class TextBox : Annotation
    {
        public double LineSpacing { get; set; }
        public NPointF TextPoint { get; protected set; }

        private int _textColor = Colors.BLACK;
        private int _fillColor = Colors.TRANSPARENT;
        private int _borderColor = Colors.BLACK;
        private double _borderWidth = 1;
        private double _textDensity = 1;
        /// <summary>
        /// Holds one of the TEXT_ALIGN constants. It is protected so subclasses can read it
        /// directly.
        /// </summary>
        protected int _textAlign = TEXT_ALIGN_CENTER;
        private double _fontSize = 20;

        private const int TEXT_MARGIN_X = 5;
        private const int TEXT_MARGIN_Y = 5;

        public const int TEXT_ALIGN_LEFT = 0;
        public const int TEXT_ALIGN_CENTER = 1;
        public const int TEXT_ALIGN_RIGHT = 2;

        private RectD _textBoxRect;
        /// <summary>
        /// Starts with the same bounds as the box but is a separate object.
        /// </summary>
        private RectD _preferredRect;

        private bool _hasBorder = false;
        private bool _drawFill = false;
        /// <summary>
        /// Never empty: text with no non-empty lines gives a single empty string.
        /// </summary>
        protected string[] _lines;
        private string _text;
        private int _fontFamily;
        private int _fontStyle;
        private bool _autosize = true;
        private Paint _paint = new Paint();
        private Paint _textBoxBorderPaint;

        private const int MIN_INITIAL_WIDTH = 30;

        /// <summary>
        /// points must hold six values: the box corners followed by the text anchor.
        /// </summary>
        public TextBox(int id, int baseId, int layer, double[] points, int textColor, int fillColor, int borderColor, double borderWidth, int fontFamily, double fontSize, int fontStyle, string text, int textAlign, bool hasBorder, int opacity, bool autoSize, double zoomX, double zoomY, double lineSpacing, PageInfo info, double sourcePageWidth, double sourcePageHeight, int version)
            : base(id, baseId, layer, 0, opacity, zoomX, zoomY, info, sourcePageWidth, sourcePageHeight, version)
        {
            _textColor = textColor;
            _fillColor = fillColor;
            _borderColor = borderColor;
            _borderWidth = borderWidth;
            _fontSize = fontSize;
            _fontFamily = fontFamily;
            _fontStyle = fontStyle;
            _hasBorder = hasBorder;
            _text = text;
            _autosize = autoSize;
            LineSpacing = lineSpacing;
            // Splitting on both \n and \r with empty entries removed keeps "\r\n" from producing a
            // blank line, but intended blank lines are dropped too. For example, "a\n\nb" gives
            // two lines.
            _lines = text.Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
            if (_lines.Length == 0)
            {
                _lines = new string[] { "" };
            }
            // Fill is drawn only when the fill color is not transparent; the FillColor setter
            // keeps this in sync.
            _drawFill = fillColor != Colors.TRANSPARENT;
            _textBoxRect = new RectD(points[0], points[1], points[2], points[3]);
            _preferredRect = new RectD(points[0], points[1], points[2], points[3]);
            TextPoint = new NPointF(points[4], points[5]);
            _textAlign = textAlign;

            // Sets the center to the middle of the box. For example, a left edge of 10 and a width
            // of 40 give X = 30.
            CenterPoint.X = _textBoxRect.Left + (_textBoxRect.Width / 2);
            CenterPoint.Y = _textBoxRect.Top + (_textBoxRect.Height / 2);
        }

        private void Init()
        {

        }


        /// <summary>
        /// Text boxes report no line width and ignore any width that is set.
        /// </summary>
        public override double LineWidth { get => 0; set { } }

        /// <summary>
        /// The buffer must hold six values.
        /// </summary>
        public override int FillPointBuf(double[] buf)
        {
            buf[0] = _textBoxRect.Left;
            buf[1] = _textBoxRect.Top;
            buf[2] = _textBoxRect.Right;
            buf[3] = _textBoxRect.Bottom;

            buf[4] = TextPoint.X;
            buf[5] = TextPoint.Y;

            return 6;
        }

        public override int PointCount => 6;

        /// <summary>
        /// Setting goes through TextColor, so any override of TextColor also applies here.
        /// </summary>
        public override int ForeColor { get => _textColor; set => TextColor = value; }

        public override int FillColor
        {
            get => _fillColor;
            set
            {
                HasChanged |= value != _fillColor;
                _fillColor = value;
                _drawFill = value != Colors.TRANSPARENT;
            }
        }

        public virtual int TextColor
        {
            get => _textColor;
            set
            {
                HasChanged |= value != _textColor;
                _textColor = value;
            }
        }

        public virtual int BorderColor
        {
            get => _borderColor;
            set
            {
                HasChanged |= value != _borderColor;
                _borderColor = value;
            }
        }

        public virtual double BorderWidth
        {
            get => _borderWidth;
            set
            {
                HasChanged |= value != _borderWidth;
                _borderWidth = value;
            }
        }

        public virtual bool HasBorder
        {
            get => _hasBorder;
            set
            {
                HasChanged |= value != _hasBorder;
                _hasBorder = value;
            }
        }

        public virtual int TextAlign
        {
            get => _textAlign;
            set
            {
                HasChanged |= value != _textAlign;
                _textAlign = value;
            }
        }

        /// <summary>
        /// Re-splits the text with the same rules as the constructor, and always raises HasChanged,
        /// even for the same text. A null value throws on Split.
        /// </summary>
        public virtual string Text
        {
            get => _text;
            set
            {
                _text = value;

                _lines = value.Split(new char[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
                if (_lines.Length == 0)
                {
                    _lines = new string[] { "" };
                }
                HasChanged = true;
            }
        }

        public virtual double FontSize
        {
            get => _fontSize;
            set
            {
                HasChanged |= value != _fontSize;
                _fontSize = value;
            }
        }

        /// <summary>
        /// Raises HasChanged on every set, even when the value is the same.
        /// </summary>
        public int FontFamily
        {
            get => _fontFamily;
            set
            {
                _fontFamily = value;
                HasChanged = true;
            }
        }

        public int FontStyle
        {
            get => _fontStyle;
            set
            {
                _fontStyle = value;
                HasChanged = true;
            }
        }

        /// <summary>
        /// Raises HasChanged only when the value actually changes.
        /// </summary>
        public bool IsAutosizing
        {
            get => _autosize;
            set
            {
                if (_autosize != value)
                {
                    _autosize = value;
                    HasChanged = true;
                }
            }
        }
    }
}
