/*
 * Converts a PlayListData into traffic-protocol pages and widgets, then renders them as list file
 * text. ToTrafficModel must run first. It clears and refills Pages, making one JtPage per scene
 * and one JtWidgetContainer per widget, with each widget placed at its container's pixel
 * rectangle. ToTrafficProtocol only reads Pages, W and H, so calling it before conversion gives
 * items=0 and the info line.
 */
using System.Text;
using Brireria.Base.Log;
using Brireria.Core.Program.JtProgram.MediaWidget;
using Brireria.Core.Program.Model.Data;
using Brireria.Core.Program.Models.Enums;

namespace Brireria.Core.Program.JtProgram;

/// <summary>
/// 交通协议节目：由 PlayListData 转成页与组件，再输出 playNNN.lst 文本
/// [all] / items=页数 / 每个非空页 [itemN]、param=时长,1,1,1,0,5,1 与组件行 / info=宽,高
/// </summary>
public class JtProgram : IJtTranslator
{
    public int W { get; }
    public int H { get; }
    public List<JtPage> Pages { get; } = new();

    public JtProgram(int width, int height)
    {
        W = width;
        H = height;
    }

    /// <summary>
    /// 从节目模型转成页与组件；首个错误（含没有交通协议转换的组件类型）即返回，Pages 只保留已转换的部分
    /// </summary>
    public JtTranslatorCode ToTrafficModel<T>(T translateData)
    {
        if (translateData is not PlayListData playList)
        {
            return JtTranslatorCode.IsNotPlayListData;
        }
        // Clearing first means that a second conversion on the same instance replaces the earlier
        // pages instead of appending to them.
        Pages.Clear();
        foreach (SceneData scene in playList.SceneItems ?? new())
        {
            if (scene?.Page == null)
            {
                return JtTranslatorCode.IsNotPageData;
            }
            if (scene.Duration == null)
            {
                return JtTranslatorCode.PageDurationIsNull;
            }
            // Integer division drops the remainder: a 5050 ms scene gives Duration 50.
            JtPage page = new() { Duration = scene.Duration.Value / 100 };
            Pages.Add(page);
            foreach (WidgetContainerData container in scene.Page.WidgetContainers ?? new())
            {
                if (container?.Contents?.Widgets == null)
                {
                    return JtTranslatorCode.WidgetContainerError;
                }
                if (container.Layout == null)
                {
                    return JtTranslatorCode.LayoutError;
                }
                // Horizontal values scale against W and vertical values against H: with W=192 and
                // x "25%", xNum 25 gives round(25*192/100)=48.
                int x = ToPixel(container.Layout.x, container.Layout.xNum, W);
                int y = ToPixel(container.Layout.y, container.Layout.yNum, H);
                int w = ToPixel(container.Layout.width, container.Layout.widthNum, W);
                int h = ToPixel(container.Layout.height, container.Layout.heightNum, H);
                // This also rejects an unparsable value, because ToPixel returns -1 for NaN.
                if (x < 0 || y < 0 || w <= 0 || h <= 0)
                {
                    return JtTranslatorCode.LayoutError;
                }
                foreach (WidgetData widget in container.Contents.Widgets)
                {
                    // Only SIMPLE_WEATHER has a converter; any other type, and a null widget (its
                    // type is null), stops the whole conversion.
                    JtWidgetContainer jtWidget = CreateWidget(widget?.Type);
                    if (jtWidget == null)
                    {
                        NLogHelper.LogError($"JtProgram widget type {widget?.Type} has no traffic translation");
                        return JtTranslatorCode.WidgetTypeNotSupported;
                    }
                    jtWidget.Uuid = widget.Uuid;
                    jtWidget.X = x;
                    jtWidget.Y = y;
                    jtWidget.W = w;
                    jtWidget.H = h;
                    // Z comes from the container, so all widgets from one container share the same
                    // Z.
                    jtWidget.Z = container.ZOrder;
                    // The widget fills its own content; if that fails the code is passed up
                    // unchanged and the widget is not added to the page.
                    JtTranslatorCode code = jtWidget.ToTrafficModel(widget);
                    if (code != JtTranslatorCode.Success)
                    {
                        return code;
                    }
                    page.Widgets.Add(jtWidget);
                }
            }
        }
        return JtTranslatorCode.Success;
    }

    public string ToTrafficProtocol()
    {
        StringBuilder sb = new();
        // Every line ends in CRLF.
        sb.Append("[all]\r\n");
        sb.Append($"items={Pages.Count}\r\n");
        // Empty pages are counted in items and in the item numbers, but get no section.
        for (int i = 0; i < Pages.Count; i++)
        {
            JtPage page = Pages[i];
            if (page.Widgets.Count <= 0)
            {
                continue;
            }
            // With pages [weather, empty, weather] the output has items=3 followed by [item1] and
            // [item3].
            sb.Append($"[item{i + 1}]\r\n");
            // Only the first field varies per page; the remaining six are fixed.
            sb.Append($"param={page.Duration},1,1,1,0,5,1\r\n");
            foreach (JtWidgetContainer widget in page.Widgets)
            {
                sb.Append(widget.ToTrafficProtocol());
            }
        }
        sb.Append($"info={W},{H}\r\n");
        return sb.ToString();
    }

    private static JtWidgetContainer CreateWidget(string type)
    {
        // Matches on the enum's name text, so the widget type string must spell it exactly,
        // including case.
        return type == MediaTypeEnum.SIMPLE_WEATHER.ToString() ? new JtWeatherWidget() : null;
    }

    /// <summary>
    /// "25%" 按画布尺寸换算（四舍五入），像素值取整；无法解析为 -1
    /// </summary>
    private static int ToPixel(string value, double num, int size)
    {
        // NaN marks a layout value that could not be parsed; the -1 result is rejected by the
        // caller.
        if (double.IsNaN(num))
        {
            return -1;
        }
        // The '%' test looks only at the text, and the number always comes from num; Math.Round
        // rounds halves to even, so a pixel value of 12.5 gives 12 and 13.5 gives 14.
        return value.Contains('%') ? (int)Math.Round(num * size / 100) : (int)Math.Round(num);
    }
}
