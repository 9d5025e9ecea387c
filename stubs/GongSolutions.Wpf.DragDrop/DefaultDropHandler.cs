// Stand-in for the GongSolutions.Wpf.DragDrop library: the drop handler used when a control sets none.

using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows;
using GongSolutions.Wpf.DragDrop.Utilities;

namespace GongSolutions.Wpf.DragDrop
{
    /// <summary>
    /// Moves the dragged items into the target list at the insert position, or copies them when
    /// they come from another control with the copy key held.
    /// </summary>
    public class DefaultDropHandler : IDropTarget
    {
        public virtual void DragOver(IDropInfo dropInfo)
        {
            IList target = TypeUtilities.TryGetList(dropInfo.TargetCollection);
            if (dropInfo.DragInfo == null || target == null || target.IsFixedSize || target.IsReadOnly)
            {
                dropInfo.Effects = DragDropEffects.None;
                return;
            }
            dropInfo.Effects = IsCopy(dropInfo) ? DragDropEffects.Copy : DragDropEffects.Move;
        }

        public virtual void Drop(IDropInfo dropInfo)
        {
            IList target = TypeUtilities.TryGetList(dropInfo.TargetCollection);
            if (dropInfo.DragInfo == null || target == null)
            {
                return;
            }
            List<object> items = new List<object>();
            foreach (object item in ExtractData(dropInfo.Data))
            {
                items.Add(item);
            }

            int insertIndex = dropInfo.UnfilteredInsertIndex;
            bool copy = IsCopy(dropInfo);
            IList source = TypeUtilities.TryGetList(dropInfo.DragInfo.SourceCollection);
            if (!copy && source != null)
            {
                foreach (object item in items)
                {
                    int index = source.IndexOf(item);
                    if (index >= 0)
                    {
                        source.RemoveAt(index);
                        if (source == target && index < insertIndex)
                        {
                            insertIndex--;
                        }
                    }
                }
            }

            insertIndex = Math.Max(0, Math.Min(insertIndex, target.Count));
            foreach (object item in items)
            {
                ICloneable cloneable = item as ICloneable;
                target.Insert(insertIndex++, copy && cloneable != null ? cloneable.Clone() : item);
            }
        }

        /// <summary>
        /// The dragged items: the data itself when it is a sequence (but not a string), otherwise
        /// the data as the only item.
        /// </summary>
        public static IEnumerable ExtractData(object data)
        {
            if (data is IEnumerable && !(data is string))
            {
                return (IEnumerable)data;
            }
            return data == null ? new object[0] : new[] { data };
        }

        private static bool IsCopy(IDropInfo dropInfo)
        {
            return dropInfo.DragInfo.VisualSource != dropInfo.VisualTarget
                && dropInfo.KeyStates.HasFlag(dropInfo.DragInfo.DragDropCopyKeyState);
        }
    }
}
