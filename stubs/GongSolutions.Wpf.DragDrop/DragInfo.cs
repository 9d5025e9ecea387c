// Stand-in for the GongSolutions.Wpf.DragDrop library: the plain carriers of IDragInfo and IDropInfo.

using System.Collections;
using System.Windows;

namespace GongSolutions.Wpf.DragDrop
{
    /// <summary>
    /// These carriers are internal in this stub, while the library's DragInfo and DropInfo are
    /// public classes.
    /// </summary>
    internal class DragInfo : IDragInfo
    {
        public UIElement VisualSource { get; set; }
        public UIElement VisualSourceItem { get; set; }
        public IEnumerable SourceCollection { get; set; }
        public IEnumerable SourceItems { get; set; }
        public object Data { get; set; }
        public DragDropKeyStates DragDropCopyKeyState { get; set; } = DragDropKeyStates.ControlKey;
        public DragDropEffects Effects { get; set; }
    }

    internal class DropInfo : IDropInfo
    {
        public object Data { get; set; }
        public IDragInfo DragInfo { get; set; }
        public UIElement VisualTarget { get; set; }
        public IEnumerable TargetCollection { get; set; }
        public int InsertIndex { get; set; }
        public int UnfilteredInsertIndex { get; set; }
        public DragDropKeyStates KeyStates { get; set; }
        public DragDropEffects Effects { get; set; }
    }
}
