using System.Collections.Generic;

using SelbeVel.Annotations;

namespace SelbeVel
{
    /// <summary>
    /// The annotations of one page, grouped into layers. Layer positions in Layers are the layer
    /// indices stored with each annotation (Annotation.Layer, column AnnotationsBase.Layer).
    /// </summary>
    public class AnnotationLayerList
    {
        private List<AnnotationLayer> _layers = new List<AnnotationLayer>();

        public AnnotationLayerList()
        {
        }

        /// <summary>
        /// The layers in index order. Callers may insert into it directly.
        /// </summary>
        public List<AnnotationLayer> Layers
        {
            get { return _layers; }
        }

        public int Count
        {
            get { return _layers.Count; }
        }

        public void Add(AnnotationLayer layer)
        {
            _layers.Add(layer);
        }

        /// <summary>
        /// Adds an annotation to the layer at layerIndex. A negative index is treated as 0. When
        /// the index is past the last layer, visible layers are added up to it (like
        /// AnnotationGroupList fills gaps with empty groups), on the page of the existing layers
        /// or, without any, on the annotation's page.
        /// </summary>
        public void AddAnnotation(int layerIndex, Annotation annotation)
        {
            if (layerIndex < 0)
            {
                layerIndex = 0;
            }

            while (layerIndex >= _layers.Count)
            {
                int page = 0;
                if (_layers.Count > 0)
                {
                    page = _layers[0].Page;
                }
                else if (annotation != null && annotation.PageInfo != null)
                {
                    page = annotation.PageInfo.AbsolutePage;
                }

                int index = _layers.Count;
                _layers.Add(new AnnotationLayer(-1, "Layer " + (index + 1), page, true, index));
            }

            _layers[layerIndex].Annotations.Add(annotation);
        }

        /// <summary>
        /// Copies the list and every layer, so adding to the copy never changes this list. With
        /// deep, the annotations are cloned too; otherwise the copy shares the Annotation objects.
        /// </summary>
        public AnnotationLayerList Clone(bool deep)
        {
            AnnotationLayerList clone = new AnnotationLayerList();
            foreach (AnnotationLayer layer in _layers)
            {
                clone._layers.Add(layer == null ? null : layer.Clone(deep));
            }

            return clone;
        }
    }

    /// <summary>
    /// One named layer of a page's annotations (a row of the Layers table:
    /// Id, SongId, Page, LayerIndex, Name, Visible).
    /// </summary>
    public class AnnotationLayer
    {
        private List<Annotation> _annotations = new List<Annotation>();

        /// <param name="id">The Layers row id, or -1 when not stored yet</param>
        /// <param name="name">The layer name shown to the user</param>
        /// <param name="page">The absolute page the layer belongs to</param>
        /// <param name="visible">Whether the layer's annotations are drawn</param>
        /// <param name="index">The layer's position in its page's list</param>
        public AnnotationLayer(int id, string name, int page, bool visible, int index)
        {
            Id = id;
            Name = name;
            Page = page;
            IsVisible = visible;
            Index = index;
        }

        public int Id { get; set; }

        public string Name { get; set; }

        public int Page { get; set; }

        public bool IsVisible { get; set; }

        public int Index { get; set; }

        public List<Annotation> Annotations
        {
            get { return _annotations; }
        }

        /// <summary>
        /// Copies the layer with a new annotation list. With deep, each annotation is cloned;
        /// otherwise the Annotation objects are shared.
        /// </summary>
        public AnnotationLayer Clone(bool deep)
        {
            AnnotationLayer clone = new AnnotationLayer(Id, Name, Page, IsVisible, Index);
            foreach (Annotation annotation in _annotations)
            {
                if (deep && annotation != null)
                {
                    clone._annotations.Add(annotation.Clone());
                }
                else
                {
                    clone._annotations.Add(annotation);
                }
            }

            return clone;
        }

        public override string ToString()
        {
            return Name;
        }
    }
}
