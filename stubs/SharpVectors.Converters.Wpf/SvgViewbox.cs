// Stand-in for SharpVectors (SharpVectors.Converters.Wpf), an SVG renderer that no registry here
// serves. Plain stand-in: it keeps the Source it is given and draws nothing; no SVG is parsed.
using System.Windows.Controls;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://sharpvectors.codeplex.com/svgc/", "SharpVectors.Converters")]

namespace SharpVectors.Converters;

public class SvgViewbox : Viewbox
{
    /// <summary>The SVG to show (a pack or file URI); kept only.</summary>
    public Uri Source { get; set; }
}
