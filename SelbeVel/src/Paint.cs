using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace SelbeVel
{
    /// <summary>
    /// The drawing style the text layout passes around, in the manner of android.graphics.Paint:
    /// an ARGB colour, a font (family number, style number, size), underlining and a fill style,
    /// with text measuring through WPF's FormattedText.
    /// Setting the fields touches no WPF type; the brush and the typeface are made when they are
    /// first needed (measuring, drawing), and made again after a change.
    /// </summary>
    public class Paint
    {
        public enum PaintStyle
        {
            Fill,
            FillAndStroke
        }

        // Font styles, the numbers of android.graphics.Typeface (and of the ChordStyle setting).
        public const int FONT_STYLE_BOLD = 1;
        public const int FONT_STYLE_ITALIC = 2;
        public const int FONT_STYLE_BOLD_ITALIC = 3;

        // Font families as stored in the FontFamily settings. 1 is the fixed-width family, the
        // one ChordProDocument uses for tabs.
        public const int FONT_FAMILY_SANS_SERIF = 0;
        public const int FONT_FAMILY_MONOSPACE = 1;
        public const int FONT_FAMILY_SERIF = 2;

        private static readonly string[] FAMILY_NAMES =
        {
            "Segoe UI, Arial, DejaVu Sans",
            "Consolas, Courier New, DejaVu Sans Mono",
            "Times New Roman, Georgia, DejaVu Serif"
        };

        private int _color = unchecked((int)0xFF000000);
        private float _fontSize = 12f;
        private int _fontFamily;
        private int _fontStyle;

        // Held as object so that setting a colour needs no desktop framework until a brush is made.
        private object _brush;
        private Typeface _typeface;

        public Paint()
        {
        }

        /// <summary>
        /// A copy of every setting of other; the copy makes its own brush and typeface.
        /// </summary>
        public Paint(Paint other)
        {
            _color = other._color;
            _fontSize = other._fontSize;
            _fontFamily = other._fontFamily;
            _fontStyle = other._fontStyle;
            Style = other.Style;
            UnderlineText = other.UnderlineText;
        }

        /// <summary>
        /// Colour as a packed ARGB int (see Colors).
        /// </summary>
        public int Color
        {
            get { return _color; }
            set
            {
                _color = value;
                _brush = null;
            }
        }

        /// <summary>
        /// The alpha byte of Color (0 transparent .. 255 opaque). The brush itself is made opaque:
        /// drawing code applies Alpha once, as the element's Opacity (Apply, ChordWord and
        /// HighlightWord do this).
        /// </summary>
        public int Alpha
        {
            get { return (_color >> 24) & 0xFF; }
            set
            {
                int alpha = Math.Max(0, Math.Min(255, value));
                _color = (_color & 0x00FFFFFF) | (alpha << 24);
                _brush = null;
            }
        }

        public float FontSize
        {
            get { return _fontSize; }
            set { _fontSize = value; }
        }

        public PaintStyle Style { get; set; } = PaintStyle.Fill;

        public bool UnderlineText { get; set; }

        /// <summary>
        /// A frozen solid brush of Color's red, green and blue.
        /// </summary>
        public Brush Brush
        {
            get
            {
                if (_brush == null)
                {
                    UpdateBrush();
                }
                return (Brush)_brush;
            }
        }

        /// <summary>
        /// Makes the brush again from Color.
        /// </summary>
        public void UpdateBrush()
        {
            SolidColorBrush brush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(
                (byte)((_color >> 16) & 0xFF), (byte)((_color >> 8) & 0xFF), (byte)(_color & 0xFF)));
            brush.Freeze();
            _brush = brush;
        }

        /// <summary>
        /// Picks the font: fontFamily one of FONT_FAMILY_* (others fall back to sans serif),
        /// fontStyle 0 (normal) or one of FONT_STYLE_*.
        /// </summary>
        public void SetFont(int fontFamily, int fontStyle)
        {
            _fontFamily = fontFamily;
            _fontStyle = fontStyle;
            _typeface = null;
        }

        public bool IsBold => _fontStyle == FONT_STYLE_BOLD || _fontStyle == FONT_STYLE_BOLD_ITALIC;

        public bool IsItalic => _fontStyle == FONT_STYLE_ITALIC || _fontStyle == FONT_STYLE_BOLD_ITALIC;

        private FontFamily GetFontFamily()
        {
            int index = _fontFamily >= 0 && _fontFamily < FAMILY_NAMES.Length ? _fontFamily : FONT_FAMILY_SANS_SERIF;
            return new FontFamily(FAMILY_NAMES[index]);
        }

        public Typeface Typeface
        {
            get
            {
                if (_typeface == null)
                {
                    _typeface = new Typeface(GetFontFamily(), IsItalic ? FontStyles.Italic : FontStyles.Normal,
                        IsBold ? FontWeights.Bold : FontWeights.Normal, FontStretches.Normal);
                }
                return _typeface;
            }
        }

        private double EmSize => _fontSize > 0.01f ? _fontSize : 0.01;

        private FormattedText Format(string text)
        {
            FormattedText formatted = new FormattedText(text, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
                Typeface, EmSize, Brushes.Black, 1.0);
            if (UnderlineText)
            {
                formatted.SetTextDecorations(TextDecorations.Underline);
            }
            return formatted;
        }

        /// <summary>
        /// The advance width of text, trailing spaces included; 0 for null or empty text.
        /// </summary>
        public float MeasureWidth(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return 0f;
            }
            return (float)Format(text).WidthIncludingTrailingWhitespace;
        }

        /// <summary>
        /// The line height of text in this font (ascent, descent and line gap), the height a
        /// TextBlock of it takes. Empty text measures as one space.
        /// </summary>
        public float MeasureHeight(string text)
        {
            return (float)Format(string.IsNullOrEmpty(text) ? " " : text).Height;
        }

        public void MeasureSize(string text, out float width, out float height)
        {
            FormattedText formatted = Format(string.IsNullOrEmpty(text) ? " " : text);
            width = string.IsNullOrEmpty(text) ? 0f : (float)formatted.WidthIncludingTrailingWhitespace;
            height = (float)formatted.Height;
        }

        /// <summary>
        /// Gives a TextBlock this paint's font, colour, alpha (as Opacity) and underline.
        /// </summary>
        public void Apply(TextBlock textBlock)
        {
            textBlock.FontFamily = Typeface.FontFamily;
            textBlock.FontStyle = Typeface.Style;
            textBlock.FontWeight = Typeface.Weight;
            textBlock.FontSize = EmSize;
            textBlock.Foreground = Brush;
            textBlock.Opacity = Alpha / 255.0;
            if (UnderlineText)
            {
                textBlock.TextDecorations = TextDecorations.Underline;
            }
        }
    }
}
