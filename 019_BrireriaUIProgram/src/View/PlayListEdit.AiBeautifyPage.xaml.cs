/*
 * Decides, for an AI-beautified page, whether the HTML editor canvas is shown and whether the
 * editor session must be marked dirty so a page image gets produced. RefreshCanvasForPageAsync,
 * reached through ActivateAiBeautifyPageAsync, reads the page (cache first) and either switches to
 * the editor canvas or falls back to the native canvas. MarkSessionDirtyIfPageImageMissingAsync
 * marks the host dirty when a completed page has no usable image file. Both return quietly when
 * the static AiBeautifyServices entry points are null.
 */
using Brireria.Base.Log;
using Brireria.Bll.Interface.AiBeautify;
using Brireria.Core.AiBeautify.Model;
using Brireria.UI.Common.Component.Lifecycle;
using Brireria.UI.Program.AiBeautify.Editor;
using Brireria.UI.Program.Models;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Brireria.UI.Program.View
{
    /// <summary>
    /// PlayListEdit.xaml 的交互逻辑
    /// </summary>
    public partial class PlayListEdit : LifecycleUserControl
    {

        private static readonly TimeSpan DisplayTopologyForegroundRestoreQuietPeriod =
            TimeSpan.FromMilliseconds(500);

        /// <summary>
        /// 同下，宿主在前的参数顺序
        /// </summary>
        private static Task MarkSessionDirtyIfPageImageMissingAsync(AiBeautifyHtmlEditorHost host, string playListUuid, string pageUuid, CancellationToken cancellationToken)
            => MarkSessionDirtyIfPageImageMissingAsync(playListUuid, pageUuid, host, cancellationToken);

        /// <summary>
        /// PageImageMd5 为空或文件不存在 → 标脏触发 Persist 现场产图。
        /// </summary>
        private static async Task MarkSessionDirtyIfPageImageMissingAsync(string playListUuid, string pageUuid, AiBeautifyHtmlEditorHost host, CancellationToken cancellationToken)
        {
            try
            {
                // With no query service registered, nothing can be checked, so the session is left
                // unchanged.
                IAiBeautifyPageQueryService query = Brireria.Bll.Impl.AiBeautify.AiBeautifyServices.PageQuery;
                if (query == null)
                {
                    return;
                }

                // GetPage runs on the thread pool; the continuation resumes on the captured
                // context, so the host is called back there.
                AiBeautifyPageDto page = await Task.Run(() => query.GetPage(playListUuid, pageUuid), cancellationToken)
                    .ConfigureAwait(continueOnCapturedContext: true);
                // Only completed pages are expected to own an image; pending or failed pages are
                // left alone.
                if (page == null || page.BeautifyStatus != BeautifyStatus.Completed)
                {
                    return;
                }

                // An empty MD5 skips the file check and goes straight to marking dirty.
                if (!string.IsNullOrWhiteSpace(page.PageImageMd5))
                {
                    // A null EditorAssets yields false, so the page counts as missing its image
                    // and is marked dirty.
                    bool fileExists = Brireria.Bll.Impl.AiBeautify.AiBeautifyServices.EditorAssets?.IsPageImageFilePresent(
                        playListUuid, pageUuid, page.PageImageMd5) ?? false;
                    if (fileExists)
                    {
                        return;
                    }

                    NLogHelper.LogWarn(LogModuleType.Program,
                        $"【AiBeautify】【HtmlEditor】PageImageMd5 悬空（文件缺失将置 dirty 重产图）pl={playListUuid} page={pageUuid} md5={page.PageImageMd5}");
                }

                // The host's result is only logged; a false return does not change the flow.
                bool marked = host.MarkSessionDirty();
                NLogHelper.LogInfo(LogModuleType.Program,
                    $"【AiBeautify】【HtmlEditor】Ready 页未落图已置 dirty（Persist 门禁将触发产图）pl={playListUuid} page={pageUuid} marked={marked}");
            }
            catch (Exception ex)
            {
                // Every exception, cancellation included, is logged and swallowed, so callers
                // never see a failure here.
                NLogHelper.LogWarn(LogModuleType.Program,
                    $"【AiBeautify】【HtmlEditor】检查 PageImageMd5 失败（跳过置 dirty）pl={playListUuid} page={pageUuid} err={ex.Message}");
            }
        }

        /// <summary>
        /// AI 美化页被激活（切到该页）时：按该页刷新画布
        /// </summary>
        private Task ActivateAiBeautifyPageAsync(PageInfo pageInfo, CancellationToken cancellationToken)
            => RefreshCanvasForPageAsync(pageInfo, cancellationToken);

        private async Task RefreshCanvasForPageAsync(PageInfo pageInfo, CancellationToken cancellationToken)
        {
            // Either the caller's token or the HTML editor lifecycle token cancels the refresh;
            // the linked source is disposed in finally.
            CancellationTokenSource compositeCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, this._htmlEditorLifecycle.Token);
            try
            {
                CancellationToken token = compositeCancellation.Token;
                string playListUuid = this.pLEditVM.PlayListModel?.Uuid;
                // Only the page currently selected in the view model is refreshed; an activation
                // for another page is dropped.
                if (string.IsNullOrWhiteSpace(playListUuid) || this.pLEditVM.SelectedSceneListItem?.Uuid != pageInfo.Uuid)
                {
                    return;
                }

                IAiBeautifyPageQueryService query = Brireria.Bll.Impl.AiBeautify.AiBeautifyServices.PageQuery;
                if (query == null)
                {
                    return;
                }

                string pageUuid = pageInfo.Uuid.ToString();
                // A cache hit avoids the background hop entirely; only a miss calls GetPage on the
                // thread pool.
                if (!query.TryPeekCached(playListUuid, pageUuid, out AiBeautifyPageDto page))
                {
                    page = await Task.Run(() => query.GetPage(playListUuid, pageUuid), token)
                        .ConfigureAwait(continueOnCapturedContext: true);
                }

                // Unlike the dirty-check method, cancellation here propagates to the caller as an
                // exception.
                token.ThrowIfCancellationRequested();
                // Selection may have changed during the await, so it is checked again before
                // touching the canvas.
                if (this.pLEditVM.SelectedSceneListItem?.Uuid != pageInfo.Uuid)
                {
                    return;
                }

                if (page == null || page.BeautifyStatus != BeautifyStatus.Completed)
                {
                    // For a page without a completed result, a visible editor is replaced by the
                    // native canvas; otherwise panel mode is simply turned off.
                    if (this.pLEditVM.IsAiBeautifyEditorPanelMode || (this._htmlEditorHost?.HasActiveEditor ?? false))
                    {
                        this.RestoreCurrentNativeCanvas();
                    }
                    else
                    {
                        this.DeactivateAiEditorPanelMode();
                    }
                    return;
                }

                // A synthetic Ready event reuses the same switching path that task progress events
                // drive.
                await this.SwitchCanvasForPageAsync(new AiBeautifyTaskProgressEvent
                {
                    Kind = AiBeautifyTaskProgressKind.Ready,
                    PlayListUuid = playListUuid,
                    PageUuid = pageUuid
                }, token).ConfigureAwait(continueOnCapturedContext: true);
            }
            finally
            {
                compositeCancellation.Dispose();
            }
        }
    }
}
