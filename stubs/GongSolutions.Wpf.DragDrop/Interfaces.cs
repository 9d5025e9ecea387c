// Stand-in for the GongSolutions.Wpf.DragDrop library: the handler and drag/drop description interfaces the program uses.

using System.Collections;
using System.Windows;

namespace GongSolutions.Wpf.DragDrop
{
    /// <summary>
    /// Decides what a drag out of a control carries: StartDrag fills in Data and Effects, and
    /// Effects None cancels the drag.
    /// </summary>
    public interface IDragSource
    {
        void StartDrag(IDragInfo dragInfo);
    }

    /// <summary>
    /// Decides whether and how dragged data lands on a control: DragOver sets Effects, and None
    /// refuses the drop.
    /// </summary>
    public interface IDropTarget
    {
        void DragOver(IDropInfo dropInfo);
        void Drop(IDropInfo dropInfo);
    }

    /// <summary>
    /// A drag as it started. VisualSourceItem is the item container it started on;
    /// DragDropCopyKeyState is the key that turns a move into a copy.
    /// </summary>
    public interface IDragInfo
    {
        UIElement VisualSource { get; }
        UIElement VisualSourceItem { get; }
        IEnumerable SourceCollection { get; }
        IEnumerable SourceItems { get; }
        object Data { get; set; }
        DragDropKeyStates DragDropCopyKeyState { get; }
        DragDropEffects Effects { get; set; }
    }

    /// <summary>
    /// A drag over, or dropped onto, a target control. InsertIndex is the position among the
    /// displayed items; UnfilteredInsertIndex is the same position in the underlying collection,
    /// which differs when the view is sorted or filtered.
    /// </summary>
    public interface IDropInfo
    {
        object Data { get; }
        IDragInfo DragInfo { get; }
        UIElement VisualTarget { get; }
        IEnumerable TargetCollection { get; }
        int InsertIndex { get; }
        int UnfilteredInsertIndex { get; }
        DragDropKeyStates KeyStates { get; }
        DragDropEffects Effects { get; set; }
    }
}
