/*
 * Works out which file a picture widget currently shows, copies a file to a uniquely named temp
 * file for editing, and points a widget at an edited file. The two public apply methods share one
 * private routine and differ only in the method name written to the log. Once the source file is
 * confirmed to exist, that routine rewrites the widget's source fields, refreshes the live preview
 * if it is a picture preview, and then runs the optional save callback. Each step is logged with
 * the thread id and whether it runs on the UI dispatcher.
 */
using Brireria.Base.Log;
using Brireria.Base.Utils.Helper;
using Brireria.Core.Program.Helper;
using Config;
using Brireria.Core.Program.Model.Data;
using Brireria.UI.Program.qt;
using Brireria.UI.Program.qt.widgets;
using System;
using System.IO;

namespace Brireria.UI.Program.Helper;

public static class ImageMediaEditHelper
{
    /// <summary>
    /// Reports false for "ui" when there is no running WPF Application as well as when called off
    /// the dispatcher thread.
    /// </summary>
    private static string DiagThreadTag()
    {
        return $"tid={Environment.CurrentManagedThreadId} ui={(System.Windows.Application.Current?.Dispatcher.CheckAccess() ?? false)}";
    }

    public static string ResolvePictureFilePath(Core.Program.Model.Data.WidgetData widget)
    {
        // Priority is the full original path if it exists, then DataSource as a name inside the
        // media folder; e.g. OriginalDataSource null and DataSource "a.png" present in the media
        // folder yields MediaFolder\a.png.
        if (!string.IsNullOrEmpty(widget.OriginalDataSource) && File.Exists(widget.OriginalDataSource))
            return widget.OriginalDataSource;
        if (!string.IsNullOrEmpty(widget.DataSource))
        {
            var mediaPath = Path.Combine(CommonFolderHelper.MediaFolder, widget.DataSource);
            if (File.Exists(mediaPath)) return mediaPath;
        }
        // This fallback can return a path that does not exist, or an empty string, so callers must
        // still check it.
        return widget.OriginalDataSource ?? string.Empty;
    }

    public static string CopyToEditWorkFile(string sourceFilePath)
    {
        var workRoot = Path.Combine(Path.GetTempPath(), "TalleDex_ImageEdit");
        Directory.CreateDirectory(workRoot);
        // The "N" format gives 32 hex digits without hyphens, and the source extension is kept on
        // the copy.
        var workPath = Path.Combine(workRoot, $"{Guid.NewGuid():N}{Path.GetExtension(sourceFilePath)}");
        File.Copy(sourceFilePath, workPath, true);
        return workPath;
    }

    public static void ApplyPictureFromFile(Core.Program.Model.Data.WidgetData widget, string sourceFilePath, Action? saveCallback)
    {
        ApplyTransformedMediaFromFile(widget, sourceFilePath, saveCallback, false);
    }

    public static void ApplyGifFromFile(Core.Program.Model.Data.WidgetData widget, string sourceFilePath, Action? saveCallback)
    {
        ApplyTransformedMediaFromFile(widget, sourceFilePath, saveCallback, true);
    }

    private static void ApplyTransformedMediaFromFile(
        Core.Program.Model.Data.WidgetData widget,
        string sourceFilePath,
        Action? saveCallback,
        bool isGif)
    {
        var methodName = isGif ? "ApplyGifFromFile" : "ApplyPictureFromFile";
        var widgetUuid = widget.Uuid.ToString();
        NLogHelper.LogDebug($"[MediaTransform] {methodName} begin widget={widgetUuid} {DiagThreadTag()} src={sourceFilePath}");

        // Returning here leaves every widget field unchanged and skips the save callback.
        if (string.IsNullOrEmpty(sourceFilePath) || !File.Exists(sourceFilePath))
        {
            NLogHelper.LogDebug($"[MediaTransform] {methodName} skip widget={widgetUuid} reason=sourceMissing");
            return;
        }

        var destFileName = Path.GetFileName(sourceFilePath);
        // DataSource and Name get only the file name (C:\tmp\x.png gives "x.png"), while
        // OriginalDataSource and ShowPic keep the full path that ResolvePictureFilePath checks
        // first.
        widget.OriginalDataSource = sourceFilePath;
        widget.DataSource = destFileName;
        widget.Name = destFileName;
        widget.ShowPic = sourceFilePath;
        NLogHelper.LogDebug($"[MediaTransform] {methodName} widgetUpdated widget={widgetUuid} dest={destFileName} {DiagThreadTag()}");

        var preview = PreviewManager.Instance.GetWidgetPreview(widgetUuid);
        // Other preview types, or no preview for this widget, are only logged and not refreshed.
        if (preview is PictureWidgetPreview picturePreview)
        {
            var previewSource = MediaPreviewSourceHelper.ResolvePicturePreviewSource(sourceFilePath, sourceFilePath);
            picturePreview.SetWidgetSource(previewSource, false);
            NLogHelper.LogDebug($"[MediaTransform] {methodName} SetWidgetSource ok widget={widgetUuid}");
        }
        else
        {
            NLogHelper.LogDebug($"[MediaTransform] {methodName} SetWidgetSource skip widget={widgetUuid} reason=previewType type={preview?.GetType().Name ?? "null"}");
        }

        // The callback runs synchronously on the calling thread, after both the widget and the
        // preview have been updated.
        if (saveCallback != null)
        {
            NLogHelper.LogDebug($"[MediaTransform] {methodName} SaveCallback begin widget={widgetUuid} {DiagThreadTag()}");
            saveCallback.Invoke();
            NLogHelper.LogDebug($"[MediaTransform] {methodName} SaveCallback end widget={widgetUuid} {DiagThreadTag()}");
        }
        else
        {
            NLogHelper.LogDebug($"[MediaTransform] {methodName} SaveCallback skip widget={widgetUuid} reason=nullCallback");
        }
    }
}
