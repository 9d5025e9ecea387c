using System;
using System.Windows;
using System.Windows.Threading;
using SelbeVel;

namespace MobileSheetsCompanion
{
    /// <summary>
    /// The progress of a task that runs on a worker thread: its text, the steps done and whether it
    /// has finished. UpdateOwner reports it to the owner on the UI thread; with showWindow the task
    /// is also shown in a progress window that closes when the task finishes.
    /// </summary>
    public class TaskProgress
    {
        /// <summary>
        /// The window that shows the progress of running tasks (MainWindow).
        /// </summary>
        public interface TaskManager
        {
            /// <summary>
            /// Called on the UI thread by UpdateOwner and once more when the task finishes; the
            /// task's DisplayedText, Progress, TotalSteps and IsFinished hold its current state.
            /// </summary>
            void OnTaskProgress(TaskProgress task);
        }

        private TaskManager _owner;
        private Dispatcher _dispatcher;
        private ProgressDialog _dialog;
        private string _title;
        private volatile bool _isFinished;
        private volatile int _progress;
        private bool _showWindow;

        public TaskProgress(string text, int totalSteps, TaskManager owner)
            : this(text, totalSteps, owner, false)
        {
        }

        public TaskProgress(string text, int totalSteps, TaskManager owner, bool showWindow)
        {
            _title = text;
            _showWindow = showWindow;
            DisplayedText = text;
            TotalSteps = totalSteps;
            _owner = owner;
            // The owner is a window; its dispatcher runs the UI thread.
            DispatcherObject ui = owner as DispatcherObject;
            _dispatcher = ui != null ? ui.Dispatcher : (Application.Current != null ? Application.Current.Dispatcher : null);

            if (showWindow && _dispatcher != null)
            {
                // Queued, so a task made on a worker thread gets its window too; everything later
                // (text, close) is queued after it.
                _dispatcher.BeginInvoke(new Action(ShowWindow));
            }
        }

        public string DisplayedText { get; set; }

        /// <summary>
        /// With a window, reaching TotalSteps closes it, since some callers never set IsFinished.
        /// </summary>
        public int Progress
        {
            get { return _progress; }
            set
            {
                _progress = value;
                if (_showWindow && TotalSteps > 0 && value == TotalSteps)
                    UpdateOwner();
            }
        }

        public int TotalSteps { get; private set; }

        /// <summary>
        /// Setting it to true closes the progress window and tells the owner.
        /// </summary>
        public bool IsFinished
        {
            get { return _isFinished; }
            set
            {
                bool finished = value && !_isFinished;
                _isFinished = value;
                if (finished)
                    UpdateOwner();
            }
        }

        /// <summary>
        /// Reports the current state to the owner (and the window) on the UI thread; may be called
        /// from any thread.
        /// </summary>
        public void UpdateOwner()
        {
            if (_dispatcher == null)
                return;
            _dispatcher.BeginInvoke(new Action(InternalUpdateOwner));
        }

        private void ShowWindow()
        {
            if (IsDone)
                return;
            // Esc only closes the window (the task goes on): the way out when a task fails
            // without finishing.
            _dialog = new ProgressDialog(_title, DisplayedText, true, () => true);
            _dialog.Closed += (s, e) => _dialog = null;
            Window owner = _owner as Window;
            if (owner != null && owner.IsVisible)
                _dialog.Owner = owner;
            _dialog.Show();
        }

        private bool IsDone
        {
            get { return _isFinished || (TotalSteps > 0 && Progress >= TotalSteps); }
        }

        private void InternalUpdateOwner()
        {
            if (_dialog != null)
            {
                if (IsDone)
                {
                    _dialog.Close();
                    _dialog = null;
                }
                else if (!string.IsNullOrEmpty(DisplayedText))
                {
                    _dialog.Message = DisplayedText;
                }
            }
            if (_owner != null)
                _owner.OnTaskProgress(this);
        }
    }
}
