namespace Brireria.UI.Program.AiBeautify.Editor;

/// <summary>
/// Describes a material, media asset, or preset text component dropped from AI
/// 美化 HTML 编辑器材料区.
/// </summary>
public sealed record AiBeautifyEditorDragPayload(
    AiBeautifyEditorElementType ElementType,
    string? MediaId,
    string? SourcePath,
    string? DisplayName,
    double? Width,
    double? Height,
    AiBeautifyTextComponent? Text)
{
    /// <summary>
    /// The drag source and the drop target must use this exact string to exchange the payload.
    /// </summary>
    public const string DataFormat = "Brireria.AiBeautify.EditorComponent/v1";
}
