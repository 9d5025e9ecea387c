// Stand-in for the GongSolutions.Wpf.DragDrop library: maps the library's XML namespace onto this assembly.

using System.Windows.Markup;

[assembly: XmlnsDefinition("urn:gong-wpf-dragdrop", "GongSolutions.Wpf.DragDrop")]
[assembly: XmlnsPrefix("urn:gong-wpf-dragdrop", "dd")]
