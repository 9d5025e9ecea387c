/*
 * Modal progress window that shows a title and a changeable message, with an optional
 * Escape-to-cancel. After loading, it removes the window's system menu through Win32 so there is
 * no title-bar close button. Cancelling calls a callback, and the window closes only if that
 * callback agrees.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;

namespace SelbeVel
{
	public partial class ProgressDialog : Window
	{
		private const int GWL_STYLE    = -16;
		private const int WS_SYSMENU   = (0x00080000);

		private Func<bool> _onCancel;
		private bool _cancelable;

		[DllImport("user32.dll", SetLastError = true)]
		private static extern int GetWindowLong(IntPtr hWnd, int nIndex);

		[DllImport("user32.dll")]
		private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

		public ProgressDialog(string title, string message) : this (title, message, false, null) {
			this.MinWidth = 400;
		}

		public ProgressDialog(string title, string message, bool cancelable, Func<bool> onCancel) {
			InitializeComponent();
			this._onCancel = onCancel;
			this._cancelable = cancelable;
			this.MinWidth = 400;

			// This runs on Loaded because the native window handle, which is needed to change the
			// style, exists only after the window is shown.
			this.Loaded += (s, e) => {
				if (cancelable)
					Title = title + " (Esc to cancel)";
				else
					Title = title;

				tbMessage.Text = message;

				var hwnd = new WindowInteropHelper(this).Handle;
			    // Clearing WS_SYSMENU in the window style hides the system menu and close button.
			    SetWindowLong(hwnd, GWL_STYLE, GetWindowLong(hwnd, GWL_STYLE) & ~WS_SYSMENU);
			};
		}

		public string Message {
			get { return tbMessage.Text; }
			set { tbMessage.Text = value; }
		}

		private void Window_PreviewKeyUp(object sender, KeyEventArgs e) {
			// Escape closes the window only when it is cancelable, a callback exists, and the
			// callback returns true.
			if (_cancelable && e.Key == System.Windows.Input.Key.Escape && _onCancel != null && _onCancel())
				this.Close();
		}
	}
}
