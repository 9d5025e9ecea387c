using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace SelbeVel
{
    /// <summary>
    /// A text box that raises Search for what is typed. With SearchMode.Instant every change
    /// searches at once; with SearchMode.Delayed the search waits until typing has paused for
    /// SearchEventTimeDelay. Return searches at once in both modes and Escape clears the box.
    /// </summary>
    public class SearchTextBox : TextBox
    {
        public static readonly DependencyProperty SearchModeProperty =
            DependencyProperty.Register("SearchMode", typeof(SearchMode), typeof(SearchTextBox),
                                        new PropertyMetadata(SearchMode.Instant));

        public static readonly DependencyProperty SearchEventTimeDelayProperty =
            DependencyProperty.Register("SearchEventTimeDelay", typeof(TimeSpan), typeof(SearchTextBox),
                                        new PropertyMetadata(TimeSpan.FromMilliseconds(400), OnSearchEventTimeDelayChanged));

        public static readonly RoutedEvent SearchEvent =
            EventManager.RegisterRoutedEvent("Search", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(SearchTextBox));

        private readonly DispatcherTimer _searchTimer;

        public SearchTextBox()
        {
            _searchTimer = new DispatcherTimer();
            _searchTimer.Interval = SearchEventTimeDelay;
            _searchTimer.Tick += SearchTimer_Tick;
        }

        /// <summary>
        /// Raised with the box's text ready in Text.
        /// </summary>
        public event RoutedEventHandler Search
        {
            add { AddHandler(SearchEvent, value); }
            remove { RemoveHandler(SearchEvent, value); }
        }

        public SearchMode SearchMode
        {
            get { return (SearchMode)GetValue(SearchModeProperty); }
            set { SetValue(SearchModeProperty, value); }
        }

        /// <summary>
        /// The pause after the last change before a delayed search runs.
        /// </summary>
        public TimeSpan SearchEventTimeDelay
        {
            get { return (TimeSpan)GetValue(SearchEventTimeDelayProperty); }
            set { SetValue(SearchEventTimeDelayProperty, value); }
        }

        public bool HasText
        {
            get { return Text.Length > 0; }
        }

        private static void OnSearchEventTimeDelayChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            SearchTextBox box = o as SearchTextBox;
            if (box != null && box._searchTimer != null)
                box._searchTimer.Interval = (TimeSpan)e.NewValue;
        }

        protected override void OnTextChanged(TextChangedEventArgs e)
        {
            base.OnTextChanged(e);

            if (SearchMode == SearchMode.Instant)
            {
                RaiseSearchEvent();
            }
            else
            {
                // Each change starts the pause again.
                _searchTimer.Stop();
                _searchTimer.Start();
            }
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Return)
            {
                RaiseSearchEvent();
                e.Handled = true;
                return;
            }
            if (e.Key == System.Windows.Input.Key.Escape && HasText)
            {
                // Clearing searches at once, also in delayed mode; in instant mode the change
                // itself has searched.
                Text = "";
                if (SearchMode != SearchMode.Instant)
                    RaiseSearchEvent();
                e.Handled = true;
                return;
            }
            base.OnKeyDown(e);
        }

        private void SearchTimer_Tick(object sender, EventArgs e)
        {
            RaiseSearchEvent();
        }

        /// <summary>
        /// Searches now; a delayed search still waiting is dropped.
        /// </summary>
        public void RaiseSearchEvent()
        {
            _searchTimer.Stop();
            RaiseEvent(new RoutedEventArgs(SearchEvent, this));
        }
    }
}
