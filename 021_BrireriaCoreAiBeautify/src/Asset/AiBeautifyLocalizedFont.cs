namespace Brireria.Core.AiBeautify.Asset;

/// <summary>
/// AI 美化 HTML 本地化字体声明。
/// </summary>
public sealed record AiBeautifyLocalizedFont(string Family, string RelativePath);
