/*
 * Lets the user pick a whole-number text size between a minimum and a maximum, plus a left, center
 * or right alignment, and reports the choice to a listener. The text box and slider mirror each
 * other. The slider runs from zero to max minus min and holds the value as an offset from the
 * minimum. _ignoreEvent stops the slider's echo into the text box from being parsed again. The
 * alignment buttons swap images so the chosen one shows a selected icon. OK reports through
 * OnInputNumberEntered and closes, while Apply To asks for a scope and reports through OnApplyTo
 * without closing.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace MobileSheetsCompanion
{
    public partial class NotesTextSizeDialog : Window
    {
        public interface NotesTextSizeListener
        {
            /// <summary>
            /// index is the SelectedIndex of the Apply To list, in the order current song, setlist,
            /// library.
            /// </summary>
            void OnApplyTo(int index, int curValue, int alignment);
            void OnInputNumberEntered(int value, int alignment);
        }

        private const int ALIGN_LEFT = 0;
        private const int ALIGN_CENTER = 1;
        private const int ALIGN_RIGHT = 2;

        private NotesTextSizeListener _listener;
        private int _textAlignment;
        private int _min;
        private int _max;
        /// <summary>
        /// Holds the real size, which is the slider offset plus _min, not the offset itself.
        /// </summary>
        private int _curValue;
        /// <summary>
        /// Set only while sliderValue_ValueChanged writes the text box, so tbValue_TextChanged
        /// skips reparsing its own echo.
        /// </summary>
        private bool _ignoreEvent;

        public NotesTextSizeDialog() {
            InitializeComponent();
        }

        public NotesTextSizeDialog(int startingValue, int min, int max, NotesTextSizeListener listener, int alignment) {
            InitializeComponent();

            _textAlignment = alignment;
            _listener = listener;
            _min = min;
            _max = max;
            _curValue = startingValue;

            // The slider works in offsets from _min: with min 8, max 72 and start 12, the slider
            // range is 0 to 64 and its position is 4.
            sliderValue.Maximum = _max - _min;
            sliderValue.Minimum = 0;
            sliderValue.Value = startingValue - _min;
            tbValue.Text = _curValue.ToString();
            tbValue.SelectAll();
            tbValue.SelectionStart = tbValue.Text.Length;

            // Any alignment other than 1 or 2 shows the left icon as selected.
            if (_textAlignment == ALIGN_CENTER) {
                ((Image)btnAlignCenter.Content).Source = GetImage("align_center_selected");
            } else if (_textAlignment == ALIGN_RIGHT) {
                ((Image)btnAlignRight.Content).Source = GetImage("align_right_selected");
            } else {
                ((Image)btnAlignLeft.Content).Source = GetImage("align_left_selected");
            }
        }

        /// <summary>
        /// Loads a PNG from the application's Resources/Images folder by pack URI. Its properties
        /// must be set between BeginInit and EndInit, and IgnoreColorProfile skips any embedded
        /// colour profile.
        /// </summary>
        private BitmapImage GetImage(string name) {
            var imageSource = new BitmapImage();
            imageSource.BeginInit();
            imageSource.UriSource = new System.Uri("pack://application:,,,/;component/Resources/Images/" + name + ".png");
            imageSource.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
            imageSource.CacheOption = BitmapCacheOption.Default;
            imageSource.EndInit();
            return imageSource;
        }

        private void btnApplyTo_Click(object sender, RoutedEventArgs e) {
            // The dialog stays open after Apply To, so OK or Cancel can still follow.
            SelbeVel.MessageBoxList msg = SelbeVel.MessageBoxList.Create("Apply To Which", new System.Collections.Generic.List<string> {
                "Current Song",
                "All Songs in Setlist",
                "All Songs in Library"
            });
            msg.Owner = this;
            bool? dialogResult = msg.ShowDialog();
            // A cancelled scope choice or a missing listener sends nothing.
            if (dialogResult == true && _listener != null) {
                _listener.OnApplyTo(msg.SelectedIndex, _curValue, _textAlignment);
            }
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e) {
            // Setting DialogResult closes the modal window, and Cancel never calls the listener,
            // so the caller keeps its old value.
            DialogResult = false;
        }

        private void btnOK_Click(object sender, RoutedEventArgs e) {
            if (_listener != null) {
                // The listener hears the value before DialogResult closes the window.
                _listener.OnInputNumberEntered(_curValue, _textAlignment);
            }

            DialogResult = true;
        }

        private void tbValue_TextChanged(object sender, TextChangedEventArgs e) {
            if (_ignoreEvent) {
                return;
            }

            // Empty or unparsable text leaves value at 0, so _curValue falls back to _min and the
            // slider goes back to its start. Parsed numbers are clamped and then turned into an
            // offset: with min 8 and max 72, typing 100 gives 72, which is offset 64.
            int value = 0;
            string str = tbValue.Text;

            if (str.Length > 0 && int.TryParse(str, out value)) {
                if (value < _min) {
                    value = _min;
                } else if (value > _max) {
                    value = _max;
                }

                value -= _min;
            }

            _curValue = value + _min;
            // When this changes the slider's position, the slider handler rewrites the text with
            // the clamped number, and _ignoreEvent keeps that rewrite from coming back here.
            sliderValue.Value = value;
        }

        private void sliderValue_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e) {
            // The cast truncates a fractional position: 4.7 with min 8 gives 12.
            _curValue = (int) (sliderValue.Value) + _min;
            // Setting Text raises TextChanged at once, so the flag must wrap the assignment.
            _ignoreEvent = true;
            tbValue.Text = _curValue.ToString();
            _ignoreEvent = false;
        }

        /// <summary>
        /// Each alignment handler ignores a click on the current choice. It then restores the plain
        /// icon of the previously selected button and records and highlights the new one. Its else
        /// branch assumes the previous value was the remaining alignment.
        /// </summary>
        private void btnAlignLeft_Click(object sender, RoutedEventArgs e) {
            if (_textAlignment == ALIGN_LEFT) {
                return;
            }

            if (_textAlignment == ALIGN_CENTER) {
                ((Image)btnAlignCenter.Content).Source = GetImage("align_center");
            } else {
                ((Image)btnAlignRight.Content).Source = GetImage("align_right");
            }

            _textAlignment = ALIGN_LEFT;
            ((Image)btnAlignLeft.Content).Source = GetImage("align_left_selected");
        }

        /// <summary>
        /// Same pattern as the left handler, with center as the target.
        /// </summary>
        private void btnAlignCenter_Click(object sender, RoutedEventArgs e) {
            if (this._textAlignment == ALIGN_CENTER) {
                return;
            }

            if (this._textAlignment == ALIGN_LEFT) {
                ((Image)btnAlignLeft.Content).Source = GetImage("align_left");
            } else {
                ((Image)btnAlignRight.Content).Source = GetImage("align_right");
            }

            this._textAlignment = ALIGN_CENTER;
            ((Image)btnAlignCenter.Content).Source = GetImage("align_center_selected");
        }

        /// <summary>
        /// Same pattern again, with right as the target.
        /// </summary>
        private void btnAlignRight_Click(object sender, RoutedEventArgs e) {
            if (this._textAlignment == ALIGN_RIGHT) {
                return;
            }

            if (this._textAlignment == ALIGN_LEFT) {
                ((Image)btnAlignLeft.Content).Source = GetImage("align_left");
            } else {
                ((Image)btnAlignCenter.Content).Source = GetImage("align_center");
            }

            _textAlignment = ALIGN_RIGHT;
            ((Image)btnAlignRight.Content).Source = GetImage("align_right_selected");
        }
    }
}
