using System.Globalization;
using Brireria.Core.Program.Model.Data;
using Brireria.Core.Program.Models.JsonModel;

namespace Brireria.Core.Program.Helper;

/// <summary>
/// 点对点截图的像素布局：容器布局按画布（screenWidth/screenHeight）换算为像素，
/// 组件布局的百分比相对容器，缺省为整个容器。
/// </summary>
public static class GrabTextCaptureLayoutResolver
{
    /// <summary>
    /// 无法换算（容器布局缺失、百分比却无画布尺寸、数值无法解析）时返回 null，调用方沿用组件自身布局。
    /// </summary>
    public static Layout? Resolve(WidgetContainerData container, WidgetData widget)
    {
        var containerLayout = container?.Layout;
        if (containerLayout == null)
        {
            return null;
        }
        double containerWidth = ToPixels(containerLayout.width, containerLayout.screenWidth);
        double containerHeight = ToPixels(containerLayout.height, containerLayout.screenHeight);
        if (double.IsNaN(containerWidth) || double.IsNaN(containerHeight) || containerWidth <= 0 || containerHeight <= 0)
        {
            return null;
        }

        var widgetLayout = widget?.Layout;
        double x = ToPixels(widgetLayout?.x, containerWidth, 0);
        double y = ToPixels(widgetLayout?.y, containerHeight, 0);
        double width = ToPixels(widgetLayout?.width, containerWidth, containerWidth);
        double height = ToPixels(widgetLayout?.height, containerHeight, containerHeight);
        if (double.IsNaN(x) || double.IsNaN(y) || double.IsNaN(width) || double.IsNaN(height) || width <= 0 || height <= 0)
        {
            return null;
        }

        var layout = new Layout
        {
            screenWidth = Math.Round(containerWidth),
            screenHeight = Math.Round(containerHeight)
        };
        layout.Setxyzwh(Format(x), Format(y), Format(width), Format(height));
        return layout;
    }

    /// <summary>
    /// "25%" 按 size 换算；像素原样；空值取 fallback；百分比遇到 size 为 0 返回 NaN。
    /// </summary>
    private static double ToPixels(string? value, double size, double fallback = double.NaN)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return fallback;
        }
        string text = value.Trim();
        bool isPercent = text.Contains('%');
        if (!double.TryParse(text.Replace("%", "").Replace("px", "").Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double num))
        {
            return double.NaN;
        }
        if (!isPercent)
        {
            return num;
        }
        return size > 0 ? num * size / 100 : double.NaN;
    }

    private static string Format(double value) => Math.Round(value).ToString(CultureInfo.InvariantCulture);
}
