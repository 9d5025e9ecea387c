// Stand-in for the Xceed WPF Toolkit: the shared spinner behind IntegerUpDown and TimeSpanUpDown.

using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Xceed.Wpf.Toolkit
{
    /// <summary>
    /// A text box with up and down buttons holding a nullable value kept between Minimum and
    /// Maximum. Typed text becomes the value as soon as it parses and is in range; on Enter or when
    /// focus leaves, out-of-range text is brought into range and unreadable text is put back.
    /// </summary>
    public abstract class UpDownBase<T> : UserControl where T : struct, IComparable<T>
    {
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
            "Value", typeof(T?), typeof(UpDownBase<T>),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnValueChanged, CoerceValue));

        public static readonly DependencyProperty MinimumProperty = DependencyProperty.Register(
            "Minimum", typeof(T?), typeof(UpDownBase<T>), new PropertyMetadata(null, OnRangeChanged));

        public static readonly DependencyProperty MaximumProperty = DependencyProperty.Register(
            "Maximum", typeof(T?), typeof(UpDownBase<T>), new PropertyMetadata(null, OnRangeChanged));

        public static readonly RoutedEvent ValueChangedEvent = EventManager.RegisterRoutedEvent(
            "ValueChanged", RoutingStrategy.Bubble, typeof(RoutedPropertyChangedEventHandler<object>), typeof(UpDownBase<T>));

        private readonly TextBox _text = new TextBox { VerticalContentAlignment = VerticalAlignment.Center };
        /// <summary>
        /// The step is fixed by each subclass here, while the toolkit's numeric spinners expose it
        /// as a settable Increment property.
        /// </summary>
        private readonly T _increment;
        private bool _settingText;

        protected UpDownBase(T minimum, T maximum, T increment)
        {
            Minimum = minimum;
            Maximum = maximum;
            _increment = increment;
            Focusable = true;
            IsTabStop = false;

            Grid grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(17) });
            grid.RowDefinitions.Add(new RowDefinition());
            grid.RowDefinitions.Add(new RowDefinition());
            Grid.SetRowSpan(_text, 2);
            grid.Children.Add(_text);
            grid.Children.Add(MakeButton(0, "M 0,4 L 4,0 L 8,4 Z", 1));
            grid.Children.Add(MakeButton(1, "M 0,0 L 8,0 L 4,4 Z", -1));
            Content = grid;

            _text.Background = SystemColors.WindowBrush;
            _text.TextChanged += (s, e) => OnTextChanged();
            _text.LostKeyboardFocus += (s, e) => CommitText();
            _text.PreviewKeyDown += OnTextKeyDown;
        }

        public event RoutedPropertyChangedEventHandler<object> ValueChanged
        {
            add => AddHandler(ValueChangedEvent, value);
            remove => RemoveHandler(ValueChangedEvent, value);
        }

        public T? Value
        {
            get => (T?)GetValue(ValueProperty);
            set => SetValue(ValueProperty, value);
        }

        public T? Minimum
        {
            get => (T?)GetValue(MinimumProperty);
            set => SetValue(MinimumProperty, value);
        }

        public T? Maximum
        {
            get => (T?)GetValue(MaximumProperty);
            set => SetValue(MaximumProperty, value);
        }

        protected abstract string Format(T value);

        protected abstract bool TryParse(string text, out T value);

        /// <summary>
        /// Adds step times the increment; may throw OverflowException.
        /// </summary>
        protected abstract T Add(T value, T increment, int step);

        private RepeatButton MakeButton(int row, string arrow, int step)
        {
            RepeatButton button = new RepeatButton
            {
                Focusable = false,
                Padding = new Thickness(0),
                Content = new Path { Data = Geometry.Parse(arrow), Fill = Brushes.Black }
            };
            Grid.SetColumn(button, 1);
            Grid.SetRow(button, row);
            button.Click += (s, e) => Step(step);
            return button;
        }

        private void Step(int step)
        {
            CommitText();
            try
            {
                // An empty box starts from zero, brought into range.
                Value = Value.HasValue ? Add(Value.Value, _increment, step) : Limit(default(T));
            }
            catch (OverflowException)
            {
                Value = step > 0 ? Maximum : Minimum;
            }
            ShowValue();
        }

        /// <summary>
        /// Only the arrow keys and Enter are handled. The toolkit's spinners also step on the mouse
        /// wheel and can turn spinning off with AllowSpin, which this stub lacks.
        /// </summary>
        private void OnTextKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Up || e.Key == Key.Down)
            {
                Step(e.Key == Key.Up ? 1 : -1);
                e.Handled = true;
            }
            else if (e.Key == Key.Enter)
            {
                CommitText();
            }
        }

        private void OnTextChanged()
        {
            if (_settingText)
            {
                return;
            }
            T parsed;
            if (_text.Text.Trim().Length == 0)
            {
                Value = null;
            }
            else if (TryParse(_text.Text.Trim(), out parsed) && Equals(Limit(parsed), parsed))
            {
                Value = parsed;
            }
        }

        private void CommitText()
        {
            T parsed;
            if (_text.Text.Trim().Length > 0 && TryParse(_text.Text.Trim(), out parsed))
            {
                Value = parsed;
            }
            ShowValue();
        }

        private void ShowValue()
        {
            // The subclass alone formats the text. The toolkit's FormatString and CultureInfo
            // properties have no counterpart in this stub.
            string shown = Value.HasValue ? Format(Value.Value) : string.Empty;
            if (_text.Text != shown)
            {
                _settingText = true;
                _text.Text = shown;
                _settingText = false;
            }
        }

        private T Limit(T value)
        {
            if (Minimum.HasValue && value.CompareTo(Minimum.Value) < 0)
            {
                return Minimum.Value;
            }
            if (Maximum.HasValue && value.CompareTo(Maximum.Value) > 0)
            {
                return Maximum.Value;
            }
            return value;
        }

        private static object CoerceValue(DependencyObject d, object baseValue)
        {
            T? value = (T?)baseValue;
            return value.HasValue ? ((UpDownBase<T>)d).Limit(value.Value) : value;
        }

        private static void OnRangeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            d.CoerceValue(ValueProperty);
        }

        private static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            UpDownBase<T> control = (UpDownBase<T>)d;
            if (!control._text.IsKeyboardFocused)
            {
                control.ShowValue();
            }
            control.RaiseEvent(new RoutedPropertyChangedEventArgs<object>(e.OldValue, e.NewValue, ValueChangedEvent));
        }

        /// <summary>
        /// Focus given to the control itself goes on to its text box.
        /// </summary>
        protected override void OnGotKeyboardFocus(KeyboardFocusChangedEventArgs e)
        {
            base.OnGotKeyboardFocus(e);
            if (e.NewFocus == this)
            {
                _text.Focus();
                _text.SelectAll();
            }
        }

        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            if (e.Property == BackgroundProperty)
            {
                _text.Background = Background ?? SystemColors.WindowBrush;
            }
        }
    }
}
