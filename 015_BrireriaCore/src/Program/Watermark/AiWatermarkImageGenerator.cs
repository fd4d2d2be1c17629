/*
 * Finds the AI watermark icon file and computes a percentage-based box for placing the watermark
 * on a canvas, without changing the program itself. CreateOverlayLayout sizes the box from the
 * shorter canvas side, CalculatePosition puts it in one of four corners, and ToPercent turns the
 * pixel values into percentage strings. CloneLayout copies a Layout field by field.
 */
using Newtonsoft.Json;
using Brireria.Base.Log;
using Brireria.Core.Program.Models;
using Brireria.Core.Program.Models.JsonModel;
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using Config;

namespace Brireria.Core.Program.Watermark;

/// <summary>
/// AI源屏水印图片生成器（纯生成，不修改节目）。
/// </summary>
public static class AiWatermarkImageGenerator
{
    /// <summary>
    /// 获取水印 Icon 路径
    /// </summary>
    public static string GetWatermarkIconPath()
    {
        try
        {
            // Returns null when the icon file is missing or when looking up the path throws.
            string iconPath = CommonFolderHelper.GetStartupPath("AiWatermark.png", "Images");
            if (File.Exists(iconPath))
            {
                return iconPath;
            }
            NLogHelper.LogDebug(LogModuleType.License, $"【AI水印】水印 icon 不存在 path={iconPath}");
        }
        catch (Exception ex)
        {
            NLogHelper.LogError(LogModuleType.License, "【AI水印】获取水印 icon 路径失败", ex);
        }
        return null;
    }

    /// <summary>
    /// 计算水印 overlay 的 layout（content 坐标系下的段落级 layout）。
    /// </summary>
    public static Layout CreateOverlayLayout(int canvasWidth, int canvasHeight, int position)
    {
        if (canvasWidth <= 0 || canvasHeight <= 0) return null;
        // Only 0 to 3 are cast to WatermarkPosition; any other value or a non-positive canvas size
        // returns null.
        if (position < 0 || position > 3) return null;

        try
        {
            // For example, on a 1920x1080 canvas: fontSize = ceil(32.4) = 33, scale = 0.55, width
            // = ceil(48.4) = 49, height = 33, offset = ceil(16.5) = 17; TopRight then gives x =
            // 1920 - 49 - 17 = 1854 and y = 17.
            int fontSize = Math.Max((int)Math.Ceiling(Math.Min(canvasWidth, canvasHeight) * 0.03), 1);
            double scale = fontSize / 60.0;
            int width = (int)Math.Ceiling(88.0 * scale);
            int height = fontSize;
            int offset = (int)Math.Ceiling(fontSize * 0.5);

            var (x, y) = CalculatePosition(canvasWidth, canvasHeight, width, height, offset, (WatermarkPosition)position);

            return new Layout
            {
                x = ToPercent(x, canvasWidth),
                y = ToPercent(y, canvasHeight),
                width = ToPercent(width, canvasWidth),
                height = ToPercent(height, canvasHeight),
                screenWidth = canvasWidth,
                screenHeight = canvasHeight
            };
        }
        catch (Exception ex)
        {
            NLogHelper.LogError(LogModuleType.License, "【AI水印】计算水印布局失败", ex);
            return null;
        }
    }

    public static Layout CloneLayout(Layout source) => new Layout
    {
        x = source.x,
        y = source.y,
        width = source.width,
        height = source.height,
        screenWidth = source.screenWidth,
        screenHeight = source.screenHeight
    };

    private static string ToPercent(int pixels, int dimension)
        => (pixels * 100.0 / dimension).ToString("0.####", CultureInfo.InvariantCulture) + "%";

    private static (int x, int y) CalculatePosition(int canvasW, int canvasH, int width, int height, int offset, WatermarkPosition pos)
    {
        // Any position outside the four listed corners falls back to the top-left placement.
        return pos switch
        {
            WatermarkPosition.TopLeft => (offset, offset),
            WatermarkPosition.TopRight => (canvasW - width - offset, offset),
            WatermarkPosition.BottomRight => (canvasW - width - offset, canvasH - height - offset),
            WatermarkPosition.BottomLeft => (offset, canvasH - height - offset),
            _ => (offset, offset)
        };
    }
}
