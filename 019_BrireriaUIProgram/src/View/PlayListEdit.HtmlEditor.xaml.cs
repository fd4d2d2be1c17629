/*
 * Runs an HTML-based beautify editor beside the playlist's native canvas: it creates the editor
 * host on demand, persists or destroys its session, and falls back to the native canvas when the
 * host fails. Teardowns are chained through _htmlEditorDisposalTask, so each destroy waits for the
 * previous one, and no new host is created while one is pending. Every async operation links the
 * caller's token with _htmlEditorLifecycle.Token, so ending the lifecycle cancels all of them. The
 * editor panel view models are built once and then reused; entering or leaving panel mode only
 * swaps drag handlers and the canvas drop interceptor. The editor's mediaDrop.requested events
 * become add-image or add-text commands on the coordinator.
 */
using Microsoft.Win32;
using Brireria.Base.Log;
using Brireria.Base.Utils.Helper;
using Brireria.Base.Utils.Models.Enum;
using Brireria.Bll.Impl.AiBeautify;
using Brireria.Bll.Interface.AiBeautify;
using Brireria.Core.Program;
using Brireria.Core.Program.Models;
using Brireria.Core.Program.Models.Enums;
using Brireria.UI.Common.Component.Lifecycle;
using Brireria.UI.Common.Enum;
using Brireria.UI.Common.View;
using Brireria.UI.Program;
using Brireria.UI.Program.AiBeautify.Editor;
using Brireria.UI.Program.Helper;
using Brireria.UI.Program.Models;
using Brireria.UI.Program.View;
using Brireria.UI.Program.View.BottomTab;
using Brireria.UI.Program.ViewModel;
using Brireria.UI.Program.ViewModel.AiBeautify.Editor;
using Brireria.UI.Program.ViewModel.BottomTab;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Brireria.UI.Program.View.AiBeautify.Editor;

namespace Brireria.UI.Program.View
{
    /// <summary>
    /// PlayListEdit.xaml 的交互逻辑
    /// </summary>
    public partial class PlayListEdit : LifecycleUserControl
    {
        /// <summary>
        /// Returns the cached host if there is one, and otherwise builds a new one. It returns null
        /// while an earlier disposal is still running, before the control is initialised, when no
        /// window handle or handle string exists, or when construction throws, so every caller must
        /// handle null.
        /// </summary>
        private AiBeautifyHtmlEditorHost EnsureHtmlEditorHost()
        {
            if (_htmlEditorHost != null) return _htmlEditorHost;
            // A new host must not overlap a teardown that is still running, so nothing is built
            // until the chained disposal task has completed.
            if (!_htmlEditorDisposalTask.IsCompleted) return null;
            if (!isInit || winId == IntPtr.Zero || string.IsNullOrWhiteSpace(_winIdString)) return null;

            try
            {
                _htmlEditorHost = new AiBeautifyHtmlEditorHost(
                    new RtPreviewCefBridge(),
                    new AiBeautifyEditorDocumentService(),
                    Base.Threading.UiDispatcherProvider.Current);
                // These three subscriptions match exactly the three that DetachHtmlEditorHost
                // removes.
                _htmlEditorHost.Failed += OnHtmlEditorFailed;
                _htmlEditorHost.EditorEventReceived += OnHtmlEditorEditorEvent;
                _htmlEditorHost.DirtyChanged += OnHtmlEditorDirtyChanged;
                return _htmlEditorHost;
            }
            catch (Exception ex)
            {
                NLogHelper.LogError(LogModuleType.Program, "【AiBeautify】【HtmlEditor】创建编辑器 Host 失败", ex);
                return null;
            }
        }

        /// <summary>
        /// Links the caller's token with the lifecycle token, so either one cancels the work, then
        /// runs the page switch on the UI dispatcher at Normal priority; the using block keeps the
        /// linked source alive until the dispatched work finishes.
        /// </summary>
        private async Task SwitchCanvasForPageAsync(AiBeautifyTaskProgressEvent progress, CancellationToken cancellationToken)
        {
            var lifecycleToken = _htmlEditorLifecycle.Token;
            using (var linkedCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, lifecycleToken))
            {
                await Base.Threading.UiDispatcherProvider.Current.InvokeAsync(
                    () => SwitchCanvasForPageOnUiAsync(progress, linkedCancellation.Token),
                    Base.Threading.UiDispatchPriority.Normal,
                    linkedCancellation.Token).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// With no host, or no active editor, there is nothing to save, so it reports success.
        /// After a successful Switch persist, the session is destroyed (passing false) and panel
        /// mode is left; any other reason keeps the editor open, and a failed result is returned
        /// without destroying anything. ConfigureAwait(true) keeps the continuations on the UI
        /// context, because panel deactivation changes view state.
        /// </summary>
        private async Task<HtmlEditorPersistResult> PersistHtmlEditorAsync(HtmlEditorPersistReason reason, CancellationToken cancellationToken)
        {
            var lifecycleToken = _htmlEditorLifecycle.Token;
            using var linkedCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, lifecycleToken);
            var operationToken = linkedCancellation.Token;
            var host = _htmlEditorHost;
            if (host == null || !host.HasActiveEditor) return new HtmlEditorPersistResult(true);
            var result = await host.PersistIfDirtyAsync(reason, operationToken).ConfigureAwait(true);
            if (result.Success && reason == HtmlEditorPersistReason.Switch)
            {
                await host.DestroyAsync(false, operationToken).ConfigureAwait(true);
                DeactivateAiEditorPanelMode();
            }
            return result;
        }

        /// <summary>
        /// Reacts only when the editor becomes dirty; clearing the flag does nothing. It syncs the
        /// device and program link without persisting the artwork, and any exception is logged
        /// rather than allowed to escape the event handler.
        /// </summary>
        private void OnHtmlEditorDirtyChanged(object sender, bool isDirty)
        {
            if (!isDirty) return;
            try
            {
                pLEditVM.SyncDeviceRelatedProgramAfterContentChange("美化编辑", persistArtwork: false);
            }
            catch (Exception ex)
            {
                NLogHelper.LogError(LogModuleType.AiBeautify, "【AiBeautify】【HtmlEditor】置脏同步设备-节目关联失败", ex);
            }
        }

        private void OnHtmlEditorFailed(object sender, HtmlEditorLoadResult result)
        {
            // 取消/关闭路径的 CEF 销毁回调不是用户可见编辑失败；它们也不能覆盖
            // 关闭确认，或把已经移除稿状态的美化结果叠加到源画布上。
            if (_htmlEditorLifecycle.IsCancellationRequested || _htmlEditorHost?.State != HtmlEditorState.Failed) return;

            NLogHelper.LogWarn(LogModuleType.Program,
                $"【AiBeautify】【HtmlEditor】Host 失败并恢复 native 画布 code={result.ErrorCode} message={result.ErrorMessage}");
            // The load attempt that was current when the host failed is handed to
            // TryRestoreNativeCanvas, which decides whether the restore goes ahead.
            RestoreCurrentNativeCanvas(_currentHtmlEditorLoadAttempt);
        }

        /// <summary>
        /// If TryRestoreNativeCanvas refuses, nothing else happens. Otherwise the restore is marked
        /// pending, panel mode is left, and the playlist is reloaded at the selected scene. With no
        /// selection the index is 0, and a selection missing from SceneItems gives IndexOf −1,
        /// which Math.Max clamps to 0.
        /// </summary>
        private void RestoreCurrentNativeCanvas(long? loadAttempt = null)
        {
            var attempt = loadAttempt ?? _currentHtmlEditorLoadAttempt;
            if (!pLEditVM.TryRestoreNativeCanvas(attempt))
            {
                return;
            }
            pLEditVM.MarkRestoreNativeCanvasPending();
            DeactivateAiEditorPanelMode();
            if (pLEditVM.PlayListModel is null) return;
            var pageIndex = pLEditVM.SelectedSceneListItem is null
                ? 0 : pLEditVM.PlayListModel.SceneItems.IndexOf(pLEditVM.SelectedSceneListItem);
            pLEditVM.LoadParams(pLEditVM.PlayListModel, Math.Max(0, pageIndex), null);
        }

        /// <summary>
        /// Exact, case-sensitive match on three error codes; null or any other code yields false.
        /// </summary>
        private static bool IsTransientHtmlLoadFailure(string errorCode)
        {
            return errorCode == "LOAD_CANCELED"
                   || errorCode == "BROWSER_CREATE_FAILED"
                   || errorCode == "CREATE_FAILED";
        }

        /// <summary>
        /// Only unsubscribes the handlers and clears the field; it neither destroys nor disposes
        /// the host, so the caller takes ownership of the returned instance. It returns null when
        /// no host exists.
        /// </summary>
        private AiBeautifyHtmlEditorHost DetachHtmlEditorHost()
        {
            var host = _htmlEditorHost;
            if (host is null) return null;
            host.Failed -= OnHtmlEditorFailed;
            host.EditorEventReceived -= OnHtmlEditorEditorEvent;
            host.DirtyChanged -= OnHtmlEditorDirtyChanged;
            _htmlEditorHost = null;
            return host;
        }

        /// <summary>
        /// Acts only when an editor is active and the playlist UUID differs from the one the editor
        /// was opened for; the comparison ignores case, and two nulls count as equal. The destroy
        /// is chained onto the previous disposal task, so teardowns run in order and
        /// EnsureHtmlEditorHost refuses a new host until this one finishes.
        /// </summary>
        private void OnPlayListContextChanged(object sender, EventArgs e)
        {
            var host = _htmlEditorHost;
            if (host?.HasActiveEditor != true ||
                string.Equals(_htmlEditorPlayListUuid, pLEditVM.PlayListModel?.Uuid, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
            DeactivateAiEditorPanelMode();
            var previous = _htmlEditorDisposalTask;
            _htmlEditorDisposalTask = DestroyHtmlEditorForProgramChangeAsync(host, previous);
        }

        /// <summary>
        /// Waits for the earlier teardown first, then checks again that this host is still the
        /// current one, because the field may have been detached or replaced in the meantime. If
        /// the earlier task faulted, the catch below logs the error and this host's destroy is
        /// skipped; the returned task still completes normally, so the chain never stays faulted.
        /// </summary>
        private async Task DestroyHtmlEditorForProgramChangeAsync(AiBeautifyHtmlEditorHost host, Task previousDisposalTask)
        {
            try
            {
                await previousDisposalTask.ConfigureAwait(true);
                if (ReferenceEquals(_htmlEditorHost, host) && host.HasActiveEditor)
                {
                    await host.DestroyAsync(true, CancellationToken.None).ConfigureAwait(true);
                }
                if (ReferenceEquals(_htmlEditorHost, host)) _htmlEditorPlayListUuid = null;
            }
            catch (Exception ex)
            {
                NLogHelper.LogError(LogModuleType.Program, "【AiBeautify】【HtmlEditor】切换节目时销毁旧 HTML 会话失败", ex);
            }
        }

        /// <summary>
        /// No UI work follows the dispose, so ConfigureAwait(false) is used. Errors are only
        /// logged, so the returned task does not fault.
        /// </summary>
        private async Task DisposeHtmlEditorOnUnloadAsync(AiBeautifyHtmlEditorHost host)
        {
            try { await host.DisposeAsync().ConfigureAwait(false); }
            catch (Exception ex)
            {
                NLogHelper.LogError(LogModuleType.Program, "【AiBeautify】【HtmlEditor】Unloaded 清理失败", ex);
            }
        }

        /// <summary>
        /// 首次成功取得画布渲染模型后确保附加编辑面板基础设施（仅附加一次）。
        /// 编辑器面板基础设施一旦创建就保留到关闭美化/播放列表卸载，
        /// 高级美化只切换面板模式，不重新替换画布渲染模型、不重建渲染管线。
        /// </summary>
        private bool EnsureAiEditorPanelInfrastructure(AiBeautifyHtmlEditorHost host)
        {
            // When the infrastructure already exists, the host argument is ignored and the
            // coordinator keeps the host it was built with.
            if (_aiEditorCoordinator != null)
            {
                // DropInterceptor 可能在基础设施已建好后才完成绑定（bind 在 enter 事务之后），
                // 这里用 enter 事务复用的同一个 RenderControl 与 host 刷新一次，幂等。
                if (_renderControl is not null)
                {
                    _renderControl.DropInterceptor = new AiBeautifyEditorDropInterceptor(_aiEditorCoordinator);
                }
                pLEditVM.AiBeautifyComponentAddAsync = OnAiBeautifyComponentAddAsync;
                ApplyAiBeautifyEditorComponentMode(pLEditVM.IsAiBeautifyEditorPanelMode);
                return true;
            }

            // Returns false without building anything if runtime services are absent or the media
            // tab's DataContext is not a MediaListControlViewModel; the next call tries again.
            if (_aiBeautifyRuntimeServices == null || MediaTabItem.DataContext is not MediaListControlViewModel fileVm) return false;

            // The order of construction is fixed: the coordinator needs the properties view model,
            // and the component panel's command service needs the coordinator.
            _aiEditorProperties = new AiBeautifyPropertyPanelViewModel(
                new AiBeautifyPageDurationAdapter(pLEditVM));
            _aiEditorCoordinator = new AiBeautifyEditorCoordinator(
                host,
                _aiBeautifyRuntimeServices.EditorMedia,
                _aiEditorProperties,
                Base.Threading.UiDispatcherProvider.Current);
            _aiEditorComponents = new AiBeautifyComponentPanelViewModel(
                fileVm, new AiBeautifyEditorComponentCommandService(_aiEditorCoordinator));
            // These subscriptions are removed again in DisposeAiEditorPanelInfrastructure before
            // the view models are disposed.
            _aiEditorProperties.DeleteRequested += OnAiEditorDeleteRequested;
            _aiEditorProperties.ReplaceImageRequested += OnAiEditorReplaceImageRequested;
            _aiEditorProperties.PropertyChanged += OnAiEditorPropertiesPropertyChanged;
            _aiEditorCoordinator.CommandFailed += OnAiEditorCommandFailed;
            AiEditorPropertyPanel.DataContext = _aiEditorProperties;
            AiEditorComponentPanel.DataContext = _aiEditorComponents;

            // 画布拖拽新增拦截器：只在 IsActive 时接管，节目/素材列表及非 AI 编辑模式保持原行为。
            if (_renderControl is not null)
            {
                _renderControl.DropInterceptor = new AiBeautifyEditorDropInterceptor(_aiEditorCoordinator);
            }

            // 桥接视图模型 -> 视图层的组件新增操作：视图模型不直接引用视图控件。
            pLEditVM.AiBeautifyComponentAddAsync = OnAiBeautifyComponentAddAsync;
            // Applies the current panel mode straight away, so the drag handlers match the state
            // the view model already holds.
            ApplyAiBeautifyEditorComponentMode(pLEditVM.IsAiBeautifyEditorPanelMode);
            return true;
        }

        /// <summary>
        /// 切换图片文件 / 文本列表的拖拽处理器：AI 编辑态使用编辑器拖拽处理器，
        /// 退出时恢复原有处理器并解除画布拖入拦截。
        /// </summary>
        private void ApplyAiBeautifyEditorComponentMode(bool isAiMode)
        {
            // Does nothing unless both list controls exist.
            if (MediaTabItem is null || TextTabWidgetListItems is null) return;
            // In beautify mode the text list offers only what the editor's drop takes.
            if (TextTabWidgetListItems.DataContext is TextWidgetListControlViewModel textList)
            {
                textList.IsAiBeautifyMode = isAiMode;
            }

            // ??= saves the native handlers only the first time. A later save while AI mode is on
            // would store the AI handler as the "native" one, and leaving AI mode would then not
            // restore the originals.
            _nativeMediaDragHandler ??= MediaTabItem.DragHandler;
            _nativeTextDragHandler ??= TextTabWidgetListItems.DragHandler;
            if (isAiMode)
            {
                // One editor drag handler is created lazily and shared by both the media list and
                // the text list; it reads the program size on demand.
                _aiBeautifyEditorDragHandler ??= new AiBeautifyEditorDragHandler
                {
                    ProgramSizeProvider = GetAiEditorDragProgramSize
                };
                AiEditorComponentPanel?.SetProgramSizeProvider(GetAiEditorDragProgramSize);
                MediaTabItem.DragHandler = _aiBeautifyEditorDragHandler;
                TextTabWidgetListItems.DragHandler = _aiBeautifyEditorDragHandler;
            }
            else
            {
                MediaTabItem.DragHandler = _nativeMediaDragHandler;
                TextTabWidgetListItems.DragHandler = _nativeTextDragHandler;
                // Leaving AI mode also deactivates the coordinator and removes the canvas drop
                // interceptor, so drops take the ordinary path again.
                _aiEditorCoordinator?.Deactivate();
                if (_renderControl is not null)
                    _renderControl.DropInterceptor = null;
            }
        }

        /// <summary>
        /// Returns Size.Empty unless both dimensions are positive. For example, 1920×1080 gives
        /// that size, while 1920×0, or a missing model, gives Empty.
        /// </summary>
        private Size GetAiEditorDragProgramSize()
        {
            var width = pLEditVM?.PlayListModel?.Width ?? 0;
            var height = pLEditVM?.PlayListModel?.Height ?? 0;
            return width > 0 && height > 0 ? new Size(width, height) : Size.Empty;
        }

        /// <summary>
        /// Clearing _aiMediaDropSeen forgets the request ids already handled, so a later editor
        /// session can use the same ids again.
        /// </summary>
        private void DeactivateAiEditorPanelMode()
        {
            _aiEditorCoordinator?.Deactivate();
            _aiMediaDropSeen.Clear();
            pLEditVM.SetAiBeautifyEditorPanelMode(false);
            if (_renderControl is not null)
            {
                // 退出编辑时整个预览拖入恢复为此前的备用行为；拦截器随激活态一起解除。
                _renderControl.DropInterceptor = null;
            }
        }

        /// <summary>取消回原稿前等待/销毁 HTML 编辑器，并恢复源画布。</summary>
        private async Task<bool> DiscardHtmlEditorForRevertAsync(CancellationToken cancellationToken)
        {
            try
            {
                // Waits for any pending chained teardown using the caller's token. Cancellation,
                // from here or from DestroyAsync, returns false without restoring the canvas.
                await _htmlEditorDisposalTask.WaitAsync(cancellationToken).ConfigureAwait(true);
                var host = _htmlEditorHost;
                // A session is destroyed only if the host reports a session id; the native canvas
                // is restored either way.
                if (host?.SessionId != null)
                    await host.DestroyAsync(true, cancellationToken).ConfigureAwait(true);
                RestoreCurrentNativeCanvas();
                return true;
            }
            catch (OperationCanceledException)
            {
                return false;
            }
            catch (Exception ex)
            {
                NLogHelper.LogError(LogModuleType.Program, "【AiBeautify】【HtmlEditor】回原稿前销毁 HTML 会话失败", ex);
                // On any other failure the user sees a warning, the canvas is not restored, and
                // false tells the caller the revert did not get ready.
                ResultBox.Instance.ShowResult(
                    ResourceDictionaryManager.GetResource(
                        "AiBeautify_Overlay_FailBeautify", null),
                    ResultType.Warning);
                return false;
            }
        }

        /// <summary>
        /// Returns the index of the first TabItem whose Visibility is Visible, skipping items of
        /// other types, and null if there is none. For example, [Collapsed, Visible] gives 1. It
        /// does not change the selection itself.
        /// </summary>
        private int? SelectFirstVisibleBottomTab()
        {
            var items = playTabControl?.Items;
            if (items == null || items.Count == 0) return null;
            for (var i = 0; i < items.Count; i++)
            {
                if (items[i] is TabItem t && t.Visibility == Visibility.Visible) return i;
            }
            return null;
        }

        /// <summary>
        /// 在生命周期（unload）时统一移除编辑面板桥接回调与事件订阅，
        /// 并释放编辑面板视图模型。
        /// </summary>
        private void DisposeAiEditorPanelInfrastructure()
        {
            // Panel mode is left first, while the coordinator still exists to be deactivated. The
            // view model's delegates are cleared next, so it cannot call back into view objects
            // that are about to be disposed.
            DeactivateAiEditorPanelMode();
            _aiMediaDropSeen.Clear();
            pLEditVM.AiBeautifyComponentAddAsync = null;
            pLEditVM.AiBeautifyEditorPanelModeChanged = null;
            pLEditVM.ResolveFirstVisibleBottomTabIndex = null;
            if (_aiEditorProperties is not null)
            {
                _aiEditorProperties.DeleteRequested -= OnAiEditorDeleteRequested;
                _aiEditorProperties.ReplaceImageRequested -= OnAiEditorReplaceImageRequested;
                _aiEditorProperties.PropertyChanged -= OnAiEditorPropertiesPropertyChanged;
            }
            // 编辑器组件面板视图模型持有核心组件目录订阅，在播放列表关闭/切换时释放。
            _aiEditorComponents?.Dispose();
            // Handlers are removed before Dispose. All three fields are then set to null, so a
            // later EnsureAiEditorPanelInfrastructure builds a fresh set.
            if (_aiEditorCoordinator is not null)
                _aiEditorCoordinator.CommandFailed -= OnAiEditorCommandFailed;
            _aiEditorCoordinator?.Dispose();
            _aiEditorProperties?.Dispose();
            _aiEditorComponents = null;
            _aiEditorCoordinator = null;
            _aiEditorProperties = null;
            _htmlEditorPlayListUuid = null;
            AiEditorComponentPanel.DataContext = null;
            AiEditorPropertyPanel.DataContext = null;
        }

        /// <summary>组件区新增：图片素材新增图片元素，文本组件新增默认多行文本元素。</summary>
        private async Task OnAiBeautifyComponentAddAsync(object data)
        {
            // The coordinator is read once into a local, so a dispose during the await cannot swap
            // it out. An image is added only if the store is an Image that exists, using the
            // store's own width and height; text is added only for an enabled text drag item, from
            // the multiline template. Anything else is ignored, and both paths place the element
            // at the centre.
            var coordinator = _aiEditorCoordinator;
            if (coordinator is null) return;
            HtmlEditorCommandResult result;
            if (data is WidgetMediaStore store
                && store.FileExtendType == Base.Utils.Models.Enum.MediaStoreType.Image
                && store.IsExist)
            {
                result = await coordinator.AddImageAsync(
                    store.FilePath, store.FileName, store.Width, store.Height,
                    HtmlEditorPlacement.Center, _htmlEditorLifecycle.Token).ConfigureAwait(true);
            }
            else if (data is DragWidgetItem<DragItemData> { ItemData: { MediaType: MediaTypeEnum.Text, IsEnable: true } })
            {
                var template = AiBeautifyTextComponent.MultilineDefault;
                result = await coordinator.AddTextAsync(
                    template.Text, template.FontFamily, template.FontSize, template.TextColor,
                    HtmlEditorPlacement.Center, _htmlEditorLifecycle.Token).ConfigureAwait(true);
            }
            else return;

            // A failed add is only logged; no message is shown to the user.
            if (!result.Success)
            {
                NLogHelper.LogWarn(LogModuleType.AiBeautify,
                    $"【AiBeautify】【EditorPanels】普通组件区新增失败 code={result.ErrorCode} message={result.ErrorMessage} data={result.Data}");
            }
        }

        /// <summary>HTML 编辑器事件入口：只处理 mediaDrop.requested。</summary>
        private void OnHtmlEditorEditorEvent(object sender, RtPreviewCefEvent editorEvent)
        {
            // The returned task is not awaited. Errors that occur after the duplicate check are
            // caught inside the handler, so nothing is lost silently.
            if (!string.Equals(editorEvent.Name, "mediaDrop.requested", StringComparison.Ordinal)) return;
            HandleMediaDropRequestedAsync(editorEvent);
        }

        /// <summary>
        /// 处理 mediaDrop.requested：从编辑器回传的 data 解析元素类型与视口几何，
        /// 按 HtmlEditorPlacement.AtViewport（视口尺寸无效时居中）新增元素。
        /// 所有出口（成功 / 无效 / 异常）都会清除该请求的 mediaDrop 加载状态。
        /// </summary>
        private async Task HandleMediaDropRequestedAsync(RtPreviewCefEvent editorEvent)
        {
            var requestId = editorEvent.RequestId;
            // An empty id, or one already in the set, returns at once. This happens before the try
            // block, so these repeats do not clear the loading state; the first delivery already
            // owns that.
            if (string.IsNullOrEmpty(requestId) || !_aiMediaDropSeen.Add(requestId)) return;
            NLogHelper.LogInfo(LogModuleType.AiBeautify,
                $"【AiBeautify】【EditorPanels】mediaDrop.requested requestId={requestId} sessionId={editorEvent.SessionId} data={editorEvent.Data}");

            try
            {
                // Missing Data becomes a default JsonElement whose ValueKind is Undefined, so it
                // fails the Object check below.
                var data = editorEvent.Data.GetValueOrDefault();
                if (data.ValueKind != JsonValueKind.Object || _aiEditorCoordinator?.IsActive != true)
                {
                    ClearAiMediaDropLoading(requestId, editorEvent);
                    return;
                }
                // 顶层 x/y/width/height 为编辑器回传的视口几何。
                if (!TryGetFiniteNumber(data, "x", out var x) || !TryGetFiniteNumber(data, "y", out var y)
                    || !TryGetFiniteNumber(data, "width", out var vWidth) || !TryGetFiniteNumber(data, "height", out var vHeight)
                    || vWidth <= 0 || vHeight <= 0)
                {
                    NLogHelper.LogWarn(LogModuleType.AiBeautify, "【AiBeautify】【EditorPanels】mediaDrop 几何参数无效");
                    ClearAiMediaDropLoading(requestId, editorEvent);
                    return;
                }
                // Placement uses the render control's actual size; a missing control or a
                // non-positive or non-finite size falls back to Center. For example, x=100, y=50
                // on an 800×600 control gives AtViewport(100, 50, 800, 600).
                var viewportW = _renderControl?.ActualWidth ?? 0;
                var viewportH = _renderControl?.ActualHeight ?? 0;
                var placement = double.IsFinite(viewportW) && double.IsFinite(viewportH)
                    && viewportW > 0 && viewportH > 0
                    ? HtmlEditorPlacement.AtViewport(x, y, viewportW, viewportH)
                    : HtmlEditorPlacement.Center;

                var mediaType = GetMediaDropString(data, "type");
                HtmlEditorCommandResult result;
                if (string.Equals(mediaType, "image", StringComparison.Ordinal))
                {
                    var imagePath = GetMediaDropString(data, "imageUrl");
                    if (string.IsNullOrEmpty(imagePath))
                    {
                        NLogHelper.LogWarn(LogModuleType.AiBeautify, "【AiBeautify】【EditorPanels】mediaDrop 图片缺少 imageUrl");
                        ClearAiMediaDropLoading(requestId, editorEvent);
                        return;
                    }
                    // The drop's own width and height are passed as the image's dimensions, and
                    // the file name comes from the path.
                    result = await _aiEditorCoordinator.AddImageAsync(
                        imagePath, Path.GetFileName(imagePath), vWidth, vHeight,
                        placement, _htmlEditorLifecycle.Token, requestId).ConfigureAwait(true);
                }
                else if (string.Equals(mediaType, "text", StringComparison.Ordinal))
                {
                    var content = GetMediaDropString(data, "text");
                    if (string.IsNullOrEmpty(content))
                    {
                        NLogHelper.LogWarn(LogModuleType.AiBeautify, "【AiBeautify】【EditorPanels】mediaDrop 文本内容为空");
                        ClearAiMediaDropLoading(requestId, editorEvent);
                        return;
                    }
                    // Missing fields fall back to defaults: the template font family, size 48 and
                    // colour #202020. A fontSize of −3, or none at all, becomes 48; 36 is kept.
                    result = await _aiEditorCoordinator.AddTextAsync(
                        content,
                        GetMediaDropString(data, "fontFamily") ?? AiBeautifyTextComponent.MultilineDefault.FontFamily,
                        TryGetFiniteNumber(data, "fontSize", out var fontSize) && fontSize > 0 ? fontSize : 48,
                        GetMediaDropString(data, "textColor") ?? "#202020",
                        placement, _htmlEditorLifecycle.Token, requestId).ConfigureAwait(true);
                }
                else
                {
                    NLogHelper.LogWarn(LogModuleType.AiBeautify, "【AiBeautify】【EditorPanels】mediaDrop 忽略未知 type=" + mediaType);
                    ClearAiMediaDropLoading(requestId, editorEvent);
                    return;
                }

                if (!result.Success)
                {
                    NLogHelper.LogWarn(LogModuleType.AiBeautify,
                        $"【AiBeautify】【EditorPanels】mediaDrop 新增失败 code={result.ErrorCode} message={result.ErrorMessage}");
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                NLogHelper.LogError(LogModuleType.AiBeautify, "【AiBeautify】【EditorPanels】处理 mediaDrop 失败。", ex);
            }
            finally
            {
                ClearAiMediaDropLoading(requestId, editorEvent);
            }
        }
    }
}
