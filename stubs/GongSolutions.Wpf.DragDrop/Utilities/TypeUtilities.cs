// Stand-in for the GongSolutions.Wpf.DragDrop library: TypeUtilities.TryGetList, the one helper the program calls.

using System.Collections;
using System.ComponentModel;

namespace GongSolutions.Wpf.DragDrop.Utilities
{
    public static class TypeUtilities
    {
        /// <summary>
        /// The list behind a collection or a collection view, or null when there is none.
        /// </summary>
        public static IList TryGetList(IEnumerable enumerable)
        {
            ICollectionView view = enumerable as ICollectionView;
            if (view != null)
            {
                return view.SourceCollection as IList;
            }
            return enumerable as IList;
        }
    }
}
