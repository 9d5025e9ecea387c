using System;
using System.Reflection;
using System.Windows;

namespace SelbeVel.Annotations;

/// <summary>
/// Base for every page annotation; subclasses supply the point buffer, line width and colours, and
/// this class holds page placement, zoom, opacity and selection state.
/// </summary>
public abstract class Annotation {
    /// <summary>
    /// TYPE_ values are stored in Type and tell which kind of annotation this is.
    /// </summary>
    public const int TYPE_TEXT = 0;
    public const int TYPE_PEN = 1;
    public const int TYPE_HIGHLIGHT = 2;
    public const int TYPE_STAMP = 3;
    public const int TYPE_PDF_ANNOTATION = 4;
    public const int TYPE_PDF_POLYGON = 5;
    public const int TYPE_SHAPE = 6;
    public const int TYPE_SNIPPING = 7;

    /// <summary>
    /// Names the database writer uses for the stored types. A page drawing is a pen stroke (1),
    /// whose DrawType is a DrawAnnotation.DRAW_TYPE_*; a freehand annotation is a highlight (2),
    /// whose DrawType is an HT_* sub-type (line, rectangle or freeform) like a shape's, and a
    /// text box is type 0. DatabaseManager.ReadAnnotations reads these numbers back.
    /// </summary>
    public const int TYPE_TEXT_BOX = TYPE_TEXT;
    public const int TYPE_PAGE_DRAW = TYPE_PEN;
    public const int TYPE_FREEHAND = TYPE_HIGHLIGHT;

    public const int SHAPE_LINE = 0;
    public const int SHAPE_RECTANGLE = 1;
    public const int SHAPE_ELLIPSE = 2;
    public const int SHAPE_ARROW = 3;
    public const int SHAPE_CRESCENDO = 4;
    public const int SHAPE_DECRESCENDO = 5;
    public const int SHAPE_PIANO_STAFF = 6;

    public const int HT_LINE = 0;
    public const int HT_RECTANGLE = 1;
    public const int HT_FREEFORM = 2;

    public const int PM_BUTT = 0;
    public const int PM_ROUND = 1;
    public const int PM_SQUARE = 2;
    public const int PM_DASHED = 3;
    public const int PM_DASHED_AND_ROUND = 4;

    public const int RT_NONE = 0;
    public const int RT_LINE = 1;
    public const int RT_TOP_LEFT = 2;
    public const int RT_TOP_MIDDLE = 3;
    public const int RT_TOP_RIGHT = 4;
    public const int RT_MIDDLE_RIGHT = 5;
    public const int RT_BOTTOM_RIGHT = 6;
    public const int RT_MIDDLE_BOTTOM = 7;
    public const int RT_BOTTOM_LEFT = 8;
    public const int RT_MIDDLE_LEFT = 9;

    /// <summary>
    /// Offsets recorded when a move or resize begins, kept while dragging.
    /// </summary>
    protected double _startDeltaX = 0;
    protected double _startDeltaY = 0;

    protected bool _nightMode = false;
    protected bool _resizeStarted = false;

    public abstract double LineWidth { get; set; }
    public abstract int FillPointBuf(double[] buf);
    public abstract int PointCount { get; }
    public abstract int ForeColor { get; set; }
    public abstract int FillColor { get; set; }

    public int Type { get; set; }
    public int Id { get; set; } = -1;
    public int BaseId { get; set; } = -1;
    public int DrawType { get; set; } = -1;
    public int Layer { get; set; }
    public int PageColorTone { get; set; }

    public int EditorId { get; set; } = -1;

    public NPointF CenterPoint { get; set; } = new NPointF();

    public double ZoomX { get; set; } = 1.0;

    public double ZoomY { get; set; } = 1.0;

    public PageInfo PageInfo { get; set; }

    public int AbsolutePage { get; set; }

    /// <summary>
    /// Reads through PageInfo, so it throws if PageInfo is null.
    /// </summary>
    public int RelativePage { get { return PageInfo.AbsolutePage; } }

    public double SourcePageWidth { get; set; }

    public double SourcePageHeight { get; set; }

    public int Version { get; private set; }

    public bool DrawEraseHighlight { get; set; } = false;

    public int Counter { get; set; }

    public bool IsEmbedded { get; set; } = false;

    public bool HasChanged { get; set; }

    public bool RequiresRecreation { get; set; }

    public bool IsSelected { get; set; }
    public bool IsResizing { get; set; }
    public bool IsMoving { get; set; }
    /// <summary>
    /// Percentage from 0 to 100; the Opacity setter clamps to this range.
    /// </summary>
    protected int _opacity = 100;

    public double[] BoundingBox { get; set; } = null;

    public double[] SelectionBox { get; set; } = null;

    public int BoundingBoxOffset { get; protected set; } = 4;

    public int SelectionOffset { get; protected set; }

    public int SelectionCircleRadius { get; protected set; } = 6;

    protected bool _displaySelectionCircles = true;
    protected bool _showSelectionBox = true;

    public Annotation(int id, int baseId, int layer, int type, int opacity, double zoomX, double zoomY, PageInfo info, double sourcePageWidth, double sourcePageHeight, int version) {
        Id = id;
        BaseId = baseId;
        Layer = layer;
        Type = type;
        _opacity = opacity;
        ZoomX = zoomX;
        ZoomY = zoomY;
        // Computed once from the defaults, so with offset 4 and radius 6 it is 4/2 + 6 = 8; a
        // subclass that changes either later must recompute it.
        SelectionOffset = (BoundingBoxOffset / 2) + SelectionCircleRadius;
        PageInfo = info;
        SourcePageWidth = sourcePageWidth;
        SourcePageHeight = sourcePageHeight;
        // A zero or negative vertical zoom falls back to the horizontal one, so callers can pass
        // only one zoom.
        if(ZoomY <= 0) {
            ZoomY = ZoomX;
        }
        Version = version;
    }

    /// <summary>
    /// HasChanged is set before clamping, so an out-of-range value that clamps back to the current
    /// opacity still marks the annotation changed.
    /// </summary>
    public virtual int Opacity {
        get { return _opacity; }
        set {
            if(value != _opacity) {
                HasChanged = true;
            }
            _opacity = value;
            if(_opacity < 0) {
                _opacity = 0;
            } else if(_opacity > 100) {
                _opacity = 100;
            }
        }
    }
    /// <summary>
    /// Allocates PointCount doubles; FillPointBuf must not write past that length.
    /// </summary>
    public virtual double[] GetPointBuf() {
        double[] buf = new double[PointCount];
        FillPointBuf(buf);
        return buf;
    }

    /// <summary>
    /// Maps 0..100 to a 0..255 alpha byte; the factor is slightly above 2.55 so that 100 rounds to
    /// 255 and, for example, 50 gives 128.
    /// </summary>
    public virtual int Alpha {
        get { return (int)Math.Round(_opacity * 2.55005); }
    }

    /// <summary>
    /// A copy that can be edited without changing this annotation. Value fields are copied, and
    /// so are the mutable objects: the centre point, the bounding and selection boxes, and in
    /// subclasses every array and NPointF field (point buffers, stamp and text positions). Other
    /// objects (PageInfo, paints, images) stay shared. The copy keeps Id and BaseId; subclasses
    /// with further mutable state can override this.
    /// </summary>
    public virtual Annotation Clone() {
        Annotation clone = (Annotation)MemberwiseClone();
        for(System.Type type = GetType(); type != null && type != typeof(object); type = type.BaseType) {
            foreach(FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)) {
                object value = field.GetValue(this);
                if(value is Array array) {
                    field.SetValue(clone, array.Clone());
                } else if(value is NPointF point) {
                    field.SetValue(clone, new NPointF(point));
                }
            }
        }
        return clone;
    }
}
