/*
 * Lowercase type strings for image and text layers.
 */
namespace Brireria.Core.AiBeautify.Model;

/// <summary>AI 去痕图层（Element 层）类型：text / image。</summary>
public static class AiBeautifyLayerTypes
{
    public const string Image = "image";
    public const string Text = "text";
}
