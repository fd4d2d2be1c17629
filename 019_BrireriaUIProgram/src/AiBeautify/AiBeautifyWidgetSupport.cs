using Brireria.Core.Program.Models.Enums;

namespace Brireria.UI.Program.AiBeautify;

/// <summary>AI 美化支持的控件类型：图片与文本（其余控件进入美化前需删除）。</summary>
internal static class AiBeautifyWidgetSupport
{
    /// <summary>
    /// The type is the widget's Type string (a <see cref="MediaTypeEnum"/> member name), compared
    /// ignoring case. A null or unknown type is unsupported.
    /// </summary>
    public static bool IsSupported(string? widgetType)
    {
        if (string.IsNullOrWhiteSpace(widgetType)
            || !Enum.TryParse(widgetType.Trim(), true, out MediaTypeEnum type)
            || !Enum.IsDefined(type))
        {
            return false;
        }

        return IsPicture(type) || IsText(type);
    }

    public static bool IsPicture(MediaTypeEnum type) => type == MediaTypeEnum.PICTURE;

    public static bool IsText(MediaTypeEnum type) => type is MediaTypeEnum.RICH_TEXT
        or MediaTypeEnum.ARCH_TEXT
        or MediaTypeEnum.COLORFUL_TEXT
        or MediaTypeEnum.SingleLineText
        or MediaTypeEnum.SingleLineColorfulText;
}
