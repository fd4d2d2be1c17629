using System.IO;
using Brireria.Base.Log;
using Brireria.Bll.Impl.AiBeautify;
using Brireria.Core.AiBeautify.Asset;
using Brireria.UI.Program.AiBeautify.Editor;

namespace Brireria.UI.Program.AiBeautify;

/// <summary>
/// 发布栅格化缺整页美化图时，用当前 HTML 编辑器会话导出该页 PNG（导出后页图已写库）。
/// 只能截取编辑器当前打开的页；其余页需先打开并保存一次。
/// </summary>
public sealed class AiBeautifySessionCaptureBridge
{
    private readonly AiBeautifyHtmlEditorHost _host;
    private readonly string _windowId;

    public AiBeautifySessionCaptureBridge(AiBeautifyHtmlEditorHost host, string windowId)
    {
        ArgumentNullException.ThrowIfNull(host);
        ArgumentException.ThrowIfNullOrWhiteSpace(windowId);
        _host = host;
        _windowId = windowId;
    }

    /// <summary>
    /// Blocks until the export is committed, so it must not run on the UI thread. The session is
    /// marked dirty first, so the export runs even without unsaved edits. Returns the page image
    /// path written by the export.
    /// </summary>
    public string CapturePng(string playListUuid, string pageUuid, CancellationToken cancellationToken)
    {
        if (!_host.HasActiveEditor || !string.Equals(_host.CurrentPageUuid, pageUuid, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(
                $"【AiBeautify】Capture 需该页已在 HTML 编辑器中打开 pl={playListUuid} page={pageUuid} current={_host.CurrentPageUuid} window={_windowId}（请先打开该美化页保存一次）");
        }

        NLogHelper.LogInfo(LogModuleType.AiBeautify, $"【AiBeautify】Capture 导出当前编辑页 pl={playListUuid} page={pageUuid} window={_windowId}");
        _host.MarkSessionDirty();
        var result = _host.PersistIfDirtyAsync(HtmlEditorPersistReason.Publish, cancellationToken).GetAwaiter().GetResult();
        if (!result.Success)
        {
            throw new InvalidOperationException(
                $"【AiBeautify】Capture 导出失败 pl={playListUuid} page={pageUuid} code={result.ErrorCode} message={result.ErrorMessage}");
        }

        var md5 = AiBeautifyServices.PageQuery?.GetPage(playListUuid, pageUuid)?.PageImageMd5;
        return string.IsNullOrWhiteSpace(md5)
            ? null
            : new AiBeautifyAssetStore().PageImagePath(md5.Trim().ToLowerInvariant());
    }
}
