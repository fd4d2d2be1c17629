namespace Brireria.UI.Program.Models;

/// <summary>
/// 文字字号的特殊取值
/// </summary>
public enum TextFontSize
{
    /// <summary>
    /// 按窗口高度自动适配
    /// </summary>
    AutoSize = -1
}
