/*
 * Builds a dialog window with a message and up to three buttons through chained calls. Create sets
 * the title and message, and each Set...Button call labels a button and attaches a click handler,
 * then returns the same window so the calls can be chained before ShowDialog. Each handler first
 * sets DialogResult, which closes a window shown with ShowDialog, and then runs the caller's
 * callback if one was given.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace SelbeVel
{
    /// <summary>
    /// Interaction logic for MessageBoxEx.xaml
    /// </summary>
    public partial class MessageBoxEx : System.Windows.Window
    {
        public MessageBoxEx()
        {
            this.InitializeComponent();
        }

        public static MessageBoxEx Create(string title, string message)
        {
            return new MessageBoxEx
            {
                Title   = title,
                Message = message,
            };
        }

        public MessageBoxEx SetPositiveButton(string text, Action callback)
        {
            btnPositive.Content = text;
            // Each call adds a new handler, so calling this twice on one window makes a single
            // click run both callbacks.
            btnPositive.Click += (object o, RoutedEventArgs s) =>
            {
                this.DialogResult = true;
                callback?.Invoke();
            };

            return this;
        }

        public MessageBoxEx SetNeutralButton(string text, Action callback)
        {
            btnNeutral.Visibility = Visibility.Visible;
            btnNeutral.Content = text;
            btnNeutral.Click += (object o, RoutedEventArgs s) =>
            {
                // Neutral also yields true, so DialogResult alone cannot tell it from the positive
                // button; only its callback can.
                this.DialogResult = true;
                callback?.Invoke();
            };

            return this;
        }

        public MessageBoxEx SetNegativeButton(string text, Action callback)
        {
            btnNegative.Content = text;
            btnNegative.Click += (object o, RoutedEventArgs s) =>
            {
                this.DialogResult = false;
                callback?.Invoke();
            };

            return this;
        }

        public string Message
        {
            get { return tbMessage.Text; }
            set { tbMessage.Text = value; }
        }

        public Button PositiveButton { get { return btnPositive; } }
        public Button NeutralButton { get { return btnNeutral; } }
        public Button NegativeButton { get { return btnNegative; } }
    }
}
