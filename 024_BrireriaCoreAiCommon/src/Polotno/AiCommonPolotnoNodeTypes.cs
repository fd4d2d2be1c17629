namespace Brireria.Core.AiCommon.Polotno;

/// <summary>
/// Polotno 节点类型字符串常量（对齐 Flutter <c>PolotnoNodeType</c>）。
/// </summary>
public static class AiCommonPolotnoNodeTypes
{
    /// <summary>
    /// Values are lowercase, so case-sensitive comparisons against "Image" will not match.
    /// </summary>
    public const string Image = "image";
    public const string Text = "text";
}
