// Stand-in for the GongSolutions.Wpf.DragDrop library: the drag handler used when a control sets none.

using System.Collections;
using System.Collections.Generic;
using System.Windows;

namespace GongSolutions.Wpf.DragDrop
{
    /// <summary>
    /// Drags the source items: a single item on its own, several as a list.
    /// </summary>
    public class DefaultDragHandler : IDragSource
    {
        public virtual void StartDrag(IDragInfo dragInfo)
        {
            List<object> items = new List<object>();
            foreach (object item in dragInfo.SourceItems)
            {
                items.Add(item);
            }
            // A lone item that is itself a sequence is wrapped so ExtractData does not open it up.
            dragInfo.Data = items.Count == 1 && !(items[0] is IEnumerable) ? items[0] : items;
            dragInfo.Effects = items.Count > 0 ? DragDropEffects.Copy | DragDropEffects.Move : DragDropEffects.None;
        }
    }
}
