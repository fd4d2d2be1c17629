/*
 * Builds the string-keyed dictionary that describes one widget for a capture or preview, and
 * ColorfulTextCaptureContentBuilder serializes that dictionary to JSON. Type, background color,
 * duration, singleLine, z-order and the AI flag are always written. The layout, display ratio,
 * data source and metadata keys are added only when they hold a usable value. An optional layout
 * replaces the widget's own layout for the capture, while every other value still comes from the
 * widget.
 */
using System;
using System.Collections.Generic;
using Brireria.Core.Program.Model.Data;
using Brireria.Core.Program.Models.JsonModel;

namespace Brireria.Core.Program.Helper;

/// <summary>
/// 与 <see cref="ProgramCaptureHelper.GetCaptureDic"/> 一致的 widget 字典结构，供
/// <see cref="ProgramCaptureHelper.CaptureWidgetContent(WidgetData, Layout?)"/> 与首页彩色文字发布预览复用。
/// </summary>
internal static class CaptureContentDicBuilder
{
    /// <summary>
    /// 构建 GetCaptureDic 等价结构；<paramref name="layoutOverride"/> 非空时用它作为截图布局，<paramref name="widgetData"/> 仍作元数据与媒体。
    /// </summary>
    public static Dictionary<string, object?> Build(WidgetData widgetData, Layout? layoutOverride = null)
    {
        // A null background color falls back to a fixed default color string, so the key never
        // holds null.
        var widgetDic = new Dictionary<string, object?>
        {
            { "type", widgetData.Type },
            { "backgroundColor", widgetData.BackgroundColor ?? "#00000000" },
            { "duration", widgetData.Duration },
            { "singleLine", widgetData.singleLine },
            { "zOrder", widgetData.ZOrder },
            { "aiGenerated", widgetData.AiGenerated }
        };

        // The override wins whenever it is non-null; otherwise the widget's own layout is used.
        var layoutForCapture = layoutOverride ?? widgetData.Layout;
        // When the layout is unusable, the "layout" key is left out entirely rather than written
        // as null.
        if (TryBuildLayoutEntry(layoutForCapture, out var layoutDic))
        {
            widgetDic["layout"] = layoutDic;
        }

        // Empty and whitespace-only ratios are treated as absent and omitted.
        if (!string.IsNullOrWhiteSpace(widgetData.DisplayRatio))
        {
            widgetDic["displayRatio"] = widgetData.DisplayRatio;
        }

        if (!string.IsNullOrWhiteSpace(widgetData.OriginalDataSource))
        {
            widgetDic["dataSource"] = widgetData.OriginalDataSource;
        }

        if (widgetData.Metadata != null)
        {
            widgetDic["metadata"] = widgetData.Metadata;
        }

        return widgetDic;
    }

    private static bool TryBuildLayoutEntry(Layout? layout, out Dictionary<string, object?>? layoutDic)
    {
        layoutDic = null;
        // Convert.ToInt32 throws OverflowException on NaN, so any NaN coordinate drops the whole
        // layout instead of failing the build.
        if (layout == null
            || double.IsNaN(layout.xNum)
            || double.IsNaN(layout.yNum)
            || double.IsNaN(layout.widthNum)
            || double.IsNaN(layout.heightNum))
        {
            return false;
        }

        // Convert.ToInt32 rounds half to even, so 10.5 becomes 10 and 11.5 becomes 12.
        layoutDic = new Dictionary<string, object?>
        {
            { "x", System.Convert.ToInt32(layout.xNum) },
            { "y", System.Convert.ToInt32(layout.yNum) },
            { "width", System.Convert.ToInt32(layout.widthNum) },
            { "height", System.Convert.ToInt32(layout.heightNum) }
        };
        return true;
    }
}
