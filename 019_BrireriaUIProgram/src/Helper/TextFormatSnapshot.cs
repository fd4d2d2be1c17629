/*
 * Holds character and paragraph formatting that Capture reads and ApplyCharacterFormat and
 * ApplyParagraphFormat write back. A null family or brush and a FontSize of 0 mean "not set" and
 * are skipped when applied. Weight, style and stretch default to Normal, and TextAlignment
 * defaults to Left.
 */
using System.Windows;
using System.Windows.Media;

namespace Brireria.UI.Program.Helper;

/// <summary>
/// Text format template for paste-insert
/// </summary>
public sealed class TextFormatSnapshot
{
    public System.Windows.Media.FontFamily FontFamily { get; set; }
    public double FontSize { get; set; }
    public FontWeight FontWeight { get; set; } = System.Windows.FontWeights.Normal;
    public FontStyle FontStyle { get; set; } = System.Windows.FontStyles.Normal;
    public FontStretch FontStretch { get; set; } = System.Windows.FontStretches.Normal;
    public Brush Foreground { get; set; }
    public Brush Background { get; set; }
    /// <summary>
    /// When applied, null or an empty collection clears the inline's decorations.
    /// </summary>
    public TextDecorationCollection TextDecorations { get; set; }
    public System.Windows.TextAlignment TextAlignment { get; set; }
}
