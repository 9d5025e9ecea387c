using System;
using System.Windows.Controls;
using System.Windows.Threading;

namespace MobileSheetsCompanion
{
    /// <summary>
    /// Runs an action once typing in a text box has paused for the given time, instead of on
    /// every keystroke.
    /// </summary>
    public class DelayedTextWatcher
    {
        private DispatcherTimer _timer;

        public DelayedTextWatcher(TextBox textBox, int delayMs, Action onTextChanged)
        {
            _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(delayMs) };
            _timer.Tick += (s, e) =>
            {
                _timer.Stop();
                onTextChanged();
            };
            textBox.TextChanged += (s, e) =>
            {
                _timer.Stop();
                _timer.Start();
            };
        }
    }
}
