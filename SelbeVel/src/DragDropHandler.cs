/*
 * Attaches drag-and-drop handling to one element and passes it to a listener, taking data only in
 * one named format. An ItemsControl gets the bubbling drag events and other elements get the
 * preview events. The listener's AllowDragStart gates enter and drop, and gates over when
 * TriggerOver is off.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace SelbeVel {
	public class DragDropHandler {
		/// <summary>
		/// Each method receives the element the handler was built for, not the event sender.
		/// </summary>
		public interface DragDropListener {
			bool AllowDragStart(UIElement UIElement);
			DragDropEffects OnDragStarted(UIElement UIElement, object data);
			void OnDragOver(UIElement UIElement, Point pos);
			void OnDrop(UIElement UIElement, object data);
		}

		private UIElement _element;
		private string _requiredDataType;
		/// <summary>
		/// Effect shown when a drag is accepted by the enter and over handlers.
		/// </summary>
		private DragDropEffects _effects = DragDropEffects.Copy;

		public bool TriggerStart { get; set; }
		public bool TriggerOver { get; set; }
		public DragDropEffects Effects { get; set; }
		public DragDropListener Listener { get; set; }

		/// <summary>
		/// Sets AllowDrop so the element raises drag events at all.
		/// </summary>
		public DragDropHandler(UIElement element, DragDropListener listener, string requiredDataType, bool triggerStart, bool triggerOver) {
			_element = element;
			this.Listener = listener;
			_requiredDataType = requiredDataType;
			this.TriggerStart = triggerStart;
			this.TriggerOver = triggerOver;
			element.AllowDrop = true;
			if (element is ItemsControl) {
				element.DragEnter += new DragEventHandler(UIElement_DragEnter);
				element.DragOver += new DragEventHandler(UIElement_DragOver);
				element.Drop += new DragEventHandler(UIElement_Drop);
			} else {
				element.PreviewDragEnter += new DragEventHandler(UIElement_DragEnter);
				element.PreviewDragOver += new DragEventHandler(UIElement_DragOver);
				element.PreviewDrop += new DragEventHandler(UIElement_Drop);
			}
		}

		private void UIElement_DragEnter(object sender, DragEventArgs e) {
			// When the listener refuses, or the data lacks the required format, the drag shows no
			// effect, and the event is still marked handled.
			if (Listener.AllowDragStart(_element) && e.Data.GetDataPresent(_requiredDataType)) {
				e.Effects = _effects;
				if (TriggerStart) {
					Listener.OnDragStarted(_element, e.Data.GetData(_requiredDataType));
				}
			} else
				e.Effects = DragDropEffects.None;
			e.Handled = true;
		}

		/// <summary>
		/// With TriggerOver set, the listener gets the position relative to the element and this
		/// handler leaves e.Effects unchanged; either way the event is marked handled.
		/// </summary>
		private void UIElement_DragOver(object sender, DragEventArgs e) {
			if (TriggerOver) {
				Listener.OnDragOver(_element, e.GetPosition(_element));
			} else {
				e.Effects = Listener.AllowDragStart(_element) ? _effects : DragDropEffects.None;
			}
			e.Handled = true;
		}

		private void UIElement_Drop(object sender, DragEventArgs e) {
			// A drop without the required format, or one the listener refuses, is left unhandled so
			// other handlers can see it.
			if (!e.Data.GetDataPresent(_requiredDataType) || !Listener.AllowDragStart(_element))
				return;
			// The listener receives the data read in the required format.
			Listener.OnDrop(_element, e.Data.GetData(_requiredDataType));
			e.Handled = true;
		}
	}
}
