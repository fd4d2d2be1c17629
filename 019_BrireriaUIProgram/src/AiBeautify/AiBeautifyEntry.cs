/*
 * Drives one AI beautify session for the page the editor host shows. It removes unsupported media
 * from the scene, checks login, turns the scene or the stored layers into nodes, submits them to
 * the task service, and mirrors that task's progress events on a shared overlay view model. Editor
 * side effects go through delegates handed to the constructor, and task, query and status work
 * goes through the static AiBeautifyServices slots. Two integer gates, _running for submits and
 * _resumeInFlight for resuming or retrying a persisted task, together make IsBusy. Active page ids
 * and a progress snapshot let the overlay be hidden on a page switch and rebuilt on return.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Practices.Composite.Presentation.Commands;
using Brireria.Base.Log;
using Brireria.Base.Threading;
using Brireria.Base.Utils.Helper;
using Brireria.Bll.Interface.AiBeautify;
using Brireria.Bll.Impl.AiBeautify;
using Brireria.Core.AiBeautify.Model;
using Brireria.Core.Program.Model.Data;
using Brireria.UI.Program.AiCommon;

namespace Brireria.UI.Program.AiBeautify
{
    /// <summary>AI 美化单页入口：本地素材删除 → 登录 → Polotno 节点 → Task.SubmitAsync（Coordinator）。</summary>
    public sealed class AiBeautifyEntry : IDisposable
    {
        /// <summary>
        /// Values for the _running gate; it is an int rather than a bool so
        /// Interlocked.CompareExchange can claim and release it atomically.
        /// </summary>
        private const int NotRunning = 0;
        private const int Running = 1;
        /// <summary>
        /// Values for the _resumeInFlight gate, which guards resuming and download retry separately
        /// from the submit gate.
        /// </summary>
        private const int ResumeIdle = 0;
        private const int ResumeInFlight = 1;
        /// <summary>
        /// Business code shown through the error presenter when a submit finds no nodes or the
        /// re-beautify flow throws.
        /// </summary>
        private const int InternalErrorCode = -999;

        /// <summary>
        /// Host callbacks, stored once by the constructor; the required ones are never null after
        /// construction, and the optional ones are replaced by no-op or constant defaults.
        /// </summary>
        private readonly Func<SceneData> _getScene;
        /// <summary>
        /// Returns the page the host shows now, or null when there is none; it is read again on
        /// each use, so IsHostShowingPage compares against the current page rather than the page at
        /// submit time.
        /// </summary>
        private readonly Func<(string playListUuid, string pageUuid, int canvasWidth, int canvasHeight)?> _getContext;
        private readonly Action<string> _deleteWidgetById;
        private readonly Action _deleteEmptyContainers;
        private readonly Action _saveData;
        private readonly Action _refreshCapsule;
        private readonly Action _ensureOverlayMounted;
        private readonly AiCommonOverlayViewModel _overlay;
        private readonly Action<bool> _setOverlayBusy;
        private readonly Action _hideOverlay;
        private readonly Func<bool> _tryBeginBeautifyOverlay;
        private readonly Func<bool> _preemptBeautifyOverlay;
        private readonly Action _hideOverlayVisual;
        private readonly Action _onBeforeSubmit;
        /// <summary>
        /// Optional Ready handler; when it is null, Ready events still update the overlay, but no
        /// Ready callback runs and the cancel path skips canvas restore.
        /// </summary>
        private readonly Func<AiBeautifyTaskProgressEvent, CancellationToken, Task>? _onReady;
        /// <summary>
        /// Cancelled and disposed by Dispose; its token is passed to resume, retry and Ready
        /// callbacks, and progress handling stops once cancellation is requested.
        /// </summary>
        private readonly CancellationTokenSource _lifetimeCancellation = new();
        /// <summary>
        /// Lock guarding _readyDelivered, _disposed and the attached page pair, which are touched
        /// from progress events that may arrive off the UI thread.
        /// </summary>
        private readonly object _progressGate = new();
        private readonly AiBeautifyMediaFilter _mediaFilter = new();
        private readonly AiCommonErrorPresenter _errorPresenter = new();
        private readonly AiCommonLoginRound _loginRound = new();
        /// <summary>
        /// Submit gate shared by RunAsync, RunRebeautifyAsync and RetryAsync: it is 1 while a
        /// submit flow runs and is reset to 0 in each flow's finally block.
        /// </summary>
        private int _running;
        private int _resumeInFlight;
        /// <summary>
        /// The page the last submit, resume or failure display applied to; cancel, revert, session
        /// lock and overlay switching all act on this pair.
        /// </summary>
        private string? _activePlayListUuid;
        private string? _activePageUuid;
        /// <summary>
        /// Page whose progress subscription was kept after a resume attached to an in-process task;
        /// cleared when that page reaches a terminal event or when the subscription is dropped.
        /// </summary>
        private string? _attachedPlayListUuid;
        private string? _attachedPageUuid;
        /// <summary>
        /// Set once the Ready callback has started for the current run; ArmReadyDelivery resets it
        /// before each submit or resume so a duplicate Ready event does not run the callback twice.
        /// </summary>
        private bool _readyDelivered;
        private bool _disposed;
        // Overlay 续显快照（最近一次进度，页态 Ready 前不清以便回页续 Overlay）
        private bool _hasProgressSnapshot;
        /// <summary>
        /// Last progress kind, step index, subtitle and download percent, written by
        /// RememberProgress and replayed by ShowOrResumeOverlayFromSnapshot when the user returns
        /// to the task page.
        /// </summary>
        private AiBeautifyTaskProgressKind _lastKind;
        private int _lastStepIndex;
        private string? _lastSubtitle;
        private double _lastDownloadPercent;

        /// <summary>统一错误弹窗（复用 AICommon）；宿主在回调等场景可调 PresentBusinessCode。</summary>
        public AiCommonErrorPresenter ErrorPresenter => _errorPresenter;

        /// <summary>
        /// The same entry under the names the editor gives its callbacks (the overlay comes first only
        /// to tell the two constructors apart).
        /// </summary>
        public AiBeautifyEntry(
            AiCommonOverlayViewModel overlayState,
            Func<SceneData> getCurrentScene,
            Func<(string playListUuid, string pageUuid, int canvasWidth, int canvasHeight)?> getContext,
            Action<string> deleteWidgetByUuid,
            Action reanchorContainers,
            Action saveCanvas,
            Action updateCapsuleMode,
            Action mountOverlay,
            Action<bool> setOverlayBusy,
            Action endOverlay,
            Func<AiBeautifyTaskProgressEvent, CancellationToken, Task>? ensureAiBeautifyReadyAsync = null,
            Func<bool>? beginOverlayBeautify = null,
            Action? hideOverlayVisual = null,
            Action? captureCardStartRect = null,
            Func<bool>? preemptOverlayIfOwner = null)
            : this(getCurrentScene, getContext, deleteWidgetByUuid, reanchorContainers, saveCanvas, updateCapsuleMode,
                mountOverlay, overlayState, setOverlayBusy, endOverlay, ensureAiBeautifyReadyAsync, beginOverlayBeautify,
                hideOverlayVisual, captureCardStartRect, preemptOverlayIfOwner)
        {
        }

        /// <summary>
        /// The overlay and the ten required callbacks throw ArgumentNullException when null.
        /// onReady may stay null. A missing tryBeginBeautifyOverlay always grants the overlay, a
        /// missing preemptBeautifyOverlay never preempts, and the two missing actions do nothing.
        /// </summary>
        public AiBeautifyEntry(
            Func<SceneData> getScene,
            Func<(string playListUuid, string pageUuid, int canvasWidth, int canvasHeight)?> getContext,
            Action<string> deleteWidgetById,
            Action deleteEmptyContainers,
            Action saveData,
            Action refreshCapsule,
            Action ensureOverlayMounted,
            AiCommonOverlayViewModel overlay,
            Action<bool> setOverlayBusy,
            Action hideOverlay,
            Func<AiBeautifyTaskProgressEvent, CancellationToken, Task>? onReady = null,
            Func<bool>? tryBeginBeautifyOverlay = null,
            Action? hideOverlayVisual = null,
            Action? onBeforeSubmit = null,
            Func<bool>? preemptBeautifyOverlay = null)
        {
            _getScene = getScene ?? throw new ArgumentNullException(nameof(getScene));
            _getContext = getContext ?? throw new ArgumentNullException(nameof(getContext));
            _deleteWidgetById = deleteWidgetById ?? throw new ArgumentNullException(nameof(deleteWidgetById));
            _deleteEmptyContainers = deleteEmptyContainers ?? throw new ArgumentNullException(nameof(deleteEmptyContainers));
            _saveData = saveData ?? throw new ArgumentNullException(nameof(saveData));
            _refreshCapsule = refreshCapsule ?? throw new ArgumentNullException(nameof(refreshCapsule));
            _ensureOverlayMounted = ensureOverlayMounted ?? throw new ArgumentNullException(nameof(ensureOverlayMounted));
            _overlay = overlay ?? throw new ArgumentNullException(nameof(overlay));
            _setOverlayBusy = setOverlayBusy ?? throw new ArgumentNullException(nameof(setOverlayBusy));
            _hideOverlay = hideOverlay ?? throw new ArgumentNullException(nameof(hideOverlay));
            _onReady = onReady;
            // With this default every claim succeeds, so ShowRunningOverlayFresh never falls back
            // to preemption.
            _tryBeginBeautifyOverlay = tryBeginBeautifyOverlay ?? (() => true);
            _preemptBeautifyOverlay = preemptBeautifyOverlay ?? (() => false);
            _hideOverlayVisual = hideOverlayVisual ?? (() => { });
            _onBeforeSubmit = onBeforeSubmit ?? (() => { });
        }

        /// <summary>开始美化：本地视频过滤 → 确认弹窗 → 登录 → 节点序列化 → 提交。</summary>
        public async Task RunAsync()
        {
            // RunAsync, and through it RetryAsync, throws ObjectDisposedException after Dispose
            // instead of starting a session.
            ObjectDisposedException.ThrowIf(_disposed, this);
            // Claims the submit gate atomically. CompareExchange stores Running only when the
            // value is NotRunning and returns the old value, so a second click while busy sees 1,
            // shows the wait-for-previous-task message and returns without touching the gate.
            if (Interlocked.CompareExchange(ref _running, Running, NotRunning) != NotRunning)
            {
                NLogHelper.LogInfo(LogModuleType.AiBeautify, "【AiBeautify】Entry skipped: already running");
                PresentWaitPreviousTask();
                return;
            }

            // The try has no catch: an exception from scanning, deleting, building or submitting
            // reaches the caller, but the finally still detaches the progress handler and reopens
            // the gate.
            try
            {
                var scene = _getScene();
                var scan = _mediaFilter.Scan(scene);
                // Either unsupported widgets or images beyond the allowed count trigger one
                // confirmation that covers both lists.
                if (scan.HasUnsupported || scan.HasOverflowImages)
                {
                    NLogHelper.LogInfo(
                        LogModuleType.AiBeautify,
                        $"【AiBeautify】Entry unsupported media count={scan.UnsupportedWidgetIds.Count} "
                        + $"overflowImages count={scan.OverflowImageWidgetIds.Count}");
                    // ConfigureAwait(true) keeps the continuation on the captured context, so when
                    // RunAsync starts on the UI thread the deletes below run there too.
                    if (!await ConfirmDeleteUnsupportedAsync().ConfigureAwait(true))
                    {
                        NLogHelper.LogInfo(LogModuleType.AiBeautify, "【AiBeautify】Entry user cancelled unsupported delete");
                        // Declining leaves the scene untouched; the finally block still reopens
                        // the gate.
                        return;
                    }

                    // Hands the scan result and the three host callbacks to the filter, which
                    // performs the deletion.
                    _mediaFilter.ApplyDeletes(scene, scan, _deleteWidgetById, _deleteEmptyContainers, _saveData);
                    _refreshCapsule();
                    // Re-reads the scene after the deletions so node building uses what the host
                    // returns now.
                    scene = _getScene();
                }

                // Login is checked only after the media cleanup, so a user who confirms deletion
                // and then fails login keeps the deletions, which have already been saved.
                if (!_loginRound.EnsureLoggedInOrPrompt())
                {
                    NLogHelper.LogInfo(LogModuleType.AiBeautify, "【AiBeautify】Entry stopped: login required");
                    return;
                }

                var ctx = _getContext();
                if (ctx == null)
                {
                    NLogHelper.LogInfo(LogModuleType.AiBeautify, "【AiBeautify】Entry stopped: no page context");
                    return;
                }

                // Read from the static service slot each time; a null slot ends the flow with only
                // a log line.
                var task = AiBeautifyServices.Task;
                if (task == null)
                {
                    NLogHelper.LogInfo(LogModuleType.AiBeautify, "【AiBeautify】Entry: Task service null");
                    return;
                }

                // From here on this page is the active one: cancel, revert and failure covers act
                // on it even if the host later shows another page.
                var (playListUuid, pageUuid, canvasWidth, canvasHeight) = ctx.Value;
                _activePlayListUuid = playListUuid;
                _activePageUuid = pageUuid;
                // Re-arms Ready delivery before any progress can arrive, so this submit's Ready
                // event can run the callback even if an earlier run already delivered one.
                ArmReadyDelivery();
                _onBeforeSubmit();
                // Drops any earlier task's snapshot so a resumed overlay cannot replay stale
                // steps; ShowRunningOverlayFresh then records step 0.
                ClearProgressSnapshot();
                WireOverlayCommands(task);
                // The overlay is shown before node building, so an empty node list below has to
                // hide it again and clear the session lock.
                ShowRunningOverlayFresh();
                // Nodes come from the current, cleaned scene; a count of 0 means there is nothing
                // to submit.
                var nodes = AiBeautifyPolotnoNodeBuilder.BuildNodes(scene);
                if (nodes.Count == 0)
                {
                    NLogHelper.LogInfo(LogModuleType.AiBeautify, "【AiBeautify】Entry stopped: empty nodes");
                    // Shows the internal error code -999 before hiding the overlay that was just
                    // opened.
                    _errorPresenter.PresentBusinessCode(InternalErrorCode);
                    HideOverlayAndClearSessionLock();
                    return;
                }

                NLogHelper.LogInfo(
                    LogModuleType.AiBeautify,
                    $"【AiBeautify】Entry submit pl={playListUuid} page={pageUuid} nodes={nodes.Count}");
                // Removing before adding keeps a single subscription even when a resume or an
                // earlier run left this handler attached; with standard event semantics, removing
                // an absent handler does nothing.
                task.ProgressChanged -= OnTaskProgress;
                task.ProgressChanged += OnTaskProgress;
                var request = new AiBeautifySubmitRequest
                {
                    PlayListUuid = playListUuid,
                    PageUuid = pageUuid,
                    CanvasWidth = Math.Max(1, canvasWidth),
                    CanvasHeight = Math.Max(1, canvasHeight),
                    Nodes = nodes,
                    StyleId = "auto"
                };
                // Progress events raised while this await is pending reach OnTaskProgress; once it
                // completes, the finally block detaches the handler.
                await task.SubmitAsync(request).ConfigureAwait(true);
            }
            finally
            {
                // Re-reads the service slot instead of using the local, which is not assigned when
                // the flow returned before reaching it.
                var taskFinally = AiBeautifyServices.Task;
                if (taskFinally != null)
                {
                    taskFinally.ProgressChanged -= OnTaskProgress;
                }
                // Reopens the submit gate on every exit path, including early returns and
                // exceptions.
                Interlocked.Exchange(ref _running, NotRunning);
            }
        }

        /// <summary>
        /// Resets the Ready flag under the same lock that HandleTaskProgressAsync uses to set it,
        /// so a Ready event racing with a new submit sees a consistent value.
        /// </summary>
        private void ArmReadyDelivery()
        {
            lock (_progressGate)
            {
                _readyDelivered = false;
            }
        }

        /// <summary>统一错误记录：上一任务处理中。</summary>
        private void PresentWaitPreviousTask() => _errorPresenter.PresentBusinessCode(AiCommonBusinessCodes.Business60012WaitPreviousTask);

        /// <summary>
        /// 重新美化：弹出参数窗 → 使用已下载好的图层节点 + 选定风格/合成作参数 → 提交（不触发本地素材删除）。
        /// 与 <see cref="RunAsync"/> 共用同一 _running 闸门与打标/Ready 入口。
        /// </summary>
        public async Task RunRebeautifyAsync()
        {
            // Same gate as RunAsync, so a re-beautify and a first beautify never run at the same
            // time.
            if (Interlocked.CompareExchange(ref _running, Running, NotRunning) != NotRunning)
            {
                NLogHelper.LogInfo(LogModuleType.AiBeautify, "【AiBeautify】Rebeautify skipped: already running");
                PresentWaitPreviousTask();
                return;
            }

            try
            {
                var ctx = _getContext();
                if (ctx == null)
                {
                    NLogHelper.LogInfo(LogModuleType.AiBeautify, "【AiBeautify】Rebeautify stopped: no page context");
                    return;
                }

                // The overlay mode is checked as well as the gate, because a resumed task runs
                // under _resumeInFlight rather than _running and still shows a Running or
                // Downloading overlay.
                var mode = _overlay.Mode;
                if (mode is AiOverlayMode.Running or AiOverlayMode.Downloading)
                {
                    NLogHelper.LogInfo(LogModuleType.AiBeautify, $"【AiBeautify】Rebeautify skipped: overlay busy mode={_overlay.Mode}");
                    return;
                }

                // Fills the dialog from the style query; each style and composition becomes an
                // item with its id, display name and icon URL, tagged with the Https image type.
                var vm = new AiRebeautifyViewModel();
                var styleQuery = AiBeautifyServices.StyleQuery;
                if (styleQuery != null)
                {
                    var (styles, compositions, _) = await styleQuery.GetAsync().ConfigureAwait(true);
                    vm.ApplyStyleQueryResult(
                        styles.Select(s => new AiBeautifyOptionItem { Id = s.Id, Name = s.DisplayName, IconUrl = s.IconUrl, ImageUrlType = "Https" }).ToList(),
                        compositions.Select(c => new AiBeautifyOptionItem { Id = c.Id, Name = c.DisplayName, IconUrl = c.IconUrl, ImageUrlType = "Https" }).ToList());
                }
                else
                {
                    // Without a style query the dialog gets two empty lists, so only the automatic
                    // choice is left.
                    NLogHelper.LogInfo(LogModuleType.AiBeautify, "【AiBeautify】Rebeautify StyleQuery null; auto only");
                    vm.ApplyStyleQueryResult(
                        Array.Empty<AiBeautifyOptionItem>(),
                        Array.Empty<AiBeautifyOptionItem>());
                }

                // Owner is null when there is no current application or main window; the dialog
                // then opens without an owner.
                var owner = Application.Current?.MainWindow;
                var win = new AiRebeautifyWindow { DataContext = vm, Owner = owner };
                // ShowDialog blocks until the window closes; false and null both count as cancel,
                // and only true continues.
                var confirmed = win.ShowDialog();
                if (confirmed != true)
                {
                    NLogHelper.LogInfo(LogModuleType.AiBeautify, "【AiBeautify】Rebeautify cancelled by user");
                    return;
                }

                // The style, composition and prompt from the dialog go into the request unchanged.
                var (styleId, compositionId, prompt) = vm.GetSubmitSelection();

                // Login is checked only after the user confirms the dialog, so cancelling the
                // dialog never prompts for login.
                if (!_loginRound.EnsureLoggedInOrPrompt())
                {
                    NLogHelper.LogInfo(LogModuleType.AiBeautify, "【AiBeautify】Rebeautify stopped: login required");
                    return;
                }

                var pageQuery = AiBeautifyServices.PageQuery;
                if (pageQuery == null)
                {
                    NLogHelper.LogInfo(LogModuleType.AiBeautify, "【AiBeautify】Rebeautify PageQuery null");
                    return;
                }

                var task = AiBeautifyServices.Task;
                if (task == null)
                {
                    NLogHelper.LogInfo(LogModuleType.AiBeautify, "【AiBeautify】Rebeautify Task service null");
                    return;
                }

                var (playListUuid, pageUuid, canvasWidth, canvasHeight) = ctx.Value;
                // Prepares the same way RunAsync does: marks the page active, re-arms Ready,
                // clears the snapshot, wires commands and shows a fresh overlay before the nodes
                // are loaded.
                _activePlayListUuid = playListUuid;
                _activePageUuid = pageUuid;
                _onBeforeSubmit();
                ArmReadyDelivery();
                ClearProgressSnapshot();
                WireOverlayCommands(task);
                ShowRunningOverlayFresh();
                // Loading the stored layer nodes runs on the thread pool so the overlay stays
                // responsive; ConfigureAwait(true) brings the rest back to the captured context.
                var nodes = await Task.Run(() => pageQuery.LoadSubmitNodesFromLayers(playListUuid, pageUuid)).ConfigureAwait(true);
                // No stored layers means nothing to submit: the -999 error is shown and the
                // overlay that was just opened is hidden.
                if (nodes.Count == 0)
                {
                    NLogHelper.LogInfo(LogModuleType.AiBeautify, "【AiBeautify】Rebeautify stopped: empty layers/nodes");
                    _errorPresenter.PresentBusinessCode(InternalErrorCode);
                    HideOverlayAndClearSessionLock();
                    return;
                }

                NLogHelper.LogInfo(
                    LogModuleType.AiBeautify,
                    $"【AiBeautify】Rebeautify submit pl={playListUuid} page={pageUuid} nodes={nodes.Count} style={styleId} composition={compositionId}");
                task.ProgressChanged -= OnTaskProgress;
                task.ProgressChanged += OnTaskProgress;
                var request = new AiBeautifySubmitRequest
                {
                    PlayListUuid = playListUuid,
                    PageUuid = pageUuid,
                    CanvasWidth = Math.Max(1, canvasWidth),
                    CanvasHeight = Math.Max(1, canvasHeight),
                    Nodes = nodes,
                    StyleId = styleId,
                    CompositionId = compositionId,
                    Prompt = prompt
                };
                await task.SubmitAsync(request).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                // Any exception in this flow, including from the style query, the dialog or the
                // submit, shows -999, hides the overlay, clears the session lock and refreshes the
                // capsule instead of reaching the caller.
                NLogHelper.LogError(LogModuleType.AiBeautify, "【AiBeautify】Rebeautify failed", ex);
                _errorPresenter.PresentBusinessCode(InternalErrorCode);
                HideOverlayAndClearSessionLock();
                _refreshCapsule();
            }
            finally
            {
                // Mirrors the RunAsync cleanup so a failed or finished re-beautify leaves no
                // handler attached and the gate open.
                var taskFinally = AiBeautifyServices.Task;
                if (taskFinally != null)
                {
                    taskFinally.ProgressChanged -= OnTaskProgress;
                }
                Interlocked.Exchange(ref _running, NotRunning);
            }
        }

        /// <summary>Overlay「重试」：当前上下文内重新提交。</summary>
        public Task RetryAsync() => RunAsync();

        /// <summary>
        /// Reads both gates atomically without changing them. CompareExchange writes the same value
        /// it compares with, so it only returns the current value; IsBusy is true while a submit, a
        /// resume or a retry is in flight.
        /// </summary>
        public bool IsBusy => Interlocked.CompareExchange(ref _running, Running, Running) == Running
                              || Interlocked.CompareExchange(ref _resumeInFlight, ResumeInFlight, ResumeInFlight) == ResumeInFlight;

        /// <summary>
        /// 切页同步：从任务表行刷新会话锁 + 进度提示条可见性（<see cref="AiBeautifyListLockHelper"/>）。
        /// Overlay / 「重新美化」按钮随 <b>内存 UI 状态</b> 走，不随磁盘 Ready 走。
        /// 须在 **UI 线程** 调用；耗时查询放后台，结果走 Dispatcher。
        /// </summary>
        public void SyncOverlayToHostPage(string? hostPlayListUuid, string? hostPageUuid)
        {
            // After Dispose the page switch is ignored entirely.
            if (_disposed)
            {
                return;
            }
            // Runs inline on the UI thread; from any other thread it posts the same work to the
            // dispatcher, so overlay state is touched only on the UI thread.
            if (UiDispatcherProvider.IsOnUiThread())
            {
                SyncOverlayToHostPageCore(hostPlayListUuid, hostPageUuid);
            }
            else
            {
                UiDispatcherProvider.Post(
                    () => SyncOverlayToHostPageCore(hostPlayListUuid, hostPageUuid),
                    UiDispatchPriority.Normal);
            }
        }

        /// <summary>「取消整个任务」：Coordinator Cancel（节点级取消保留已下载节点）+ UI 收尾。</summary>
        public async Task CancelActiveAsync()
        {
            // Reads the active pair once, so the cancel, the restore and the logs all name the
            // same page even if the fields change during the awaits.
            var task = AiBeautifyServices.Task;
            var pl = _activePlayListUuid;
            var page = _activePageUuid;
            // Without a service or an active page there is nothing to cancel, but the overlay and
            // the lock are still cleared so the UI is not left blocked.
            if (task == null || string.IsNullOrWhiteSpace(pl) || string.IsNullOrWhiteSpace(page))
            {
                NLogHelper.LogInfo(LogModuleType.AiBeautify, "【AiBeautify】Entry CancelActive: no active task");
                HideOverlayAndClearSessionLock();
                return;
            }
            NLogHelper.LogInfo(LogModuleType.AiBeautify, $"【AiBeautify】Entry CancelActive pl={pl} page={page}");
            // Cancel comes before restore so the canvas is rebuilt from the page state the
            // coordinator leaves after cancelling.
            await task.CancelAsync(pl, page).ConfigureAwait(true);
            // 此处恢复客户端节点画布与缓存，避免停留在原草稿/非预期结果画布。仅 Ready 页恢复（重新美化取消恢复行）。
            await RestoreCanvasForCancelledPageAsync(pl, page).ConfigureAwait(true);
            // Cleanup runs after both awaits; if either one throws, the exception reaches the
            // caller and this cleanup does not run.
            HideOverlayAndClearSessionLock();
            _refreshCapsule();
        }

        /// <summary>取消路径恢复页态>=Ready 时复用 StartPage 结果画布激活链路（清会话缓存保留节点规格转投影）。</summary>
        private async Task RestoreCanvasForCancelledPageAsync(string pl, string page)
        {
            // A Ready handler is needed to rebuild the canvas; after Dispose, or without a
            // handler, the cancel ends without a restore.
            if (_disposed || _onReady == null)
            {
                return;
            }

            // Restores only when the host still shows the cancelled page; otherwise the cancel
            // leaves the canvas alone.
            if (!IsHostShowingPage(pl, page))
            {
                NLogHelper.LogInfo(LogModuleType.AiBeautify, "【AiBeautify】Cancel 恢复画布跳过：宿主不在被取消页");
                return;
            }

            var pageQuery = AiBeautifyServices.PageQuery;
            AiBeautifyPageDto? peek = null;
            // Uses only the cached page row: a null query, a cache miss or any status other than
            // Ready skips the restore. peek stays null when the query is null, so the log then
            // prints an empty status.
            if (pageQuery == null || !pageQuery.TryPeekCached(pl, page, out peek) || peek?.BeautifyStatus != BeautifyStatus.Ready)
            {
                NLogHelper.LogInfo(LogModuleType.AiBeautify, $"【AiBeautify】Cancel 恢复画布跳过：页态非 Ready（重新美化取消恢复行才回切）status={peek?.BeautifyStatus}");
                return;
            }

            NLogHelper.LogInfo(LogModuleType.AiBeautify, $"【AiBeautify】Cancel 恢复画布：页态 Ready，重走结果画布激活 pl={pl} page={page}");
            try
            {
                // Sends a synthetic Ready event straight to _onReady. This bypasses the
                // _readyDelivered flag, so the handler runs even when the real Ready of this run
                // was already delivered.
                await _onReady(
                    new AiBeautifyTaskProgressEvent
                    {
                        Kind = AiBeautifyTaskProgressKind.Ready,
                        PlayListUuid = pl,
                        PageUuid = page
                    },
                    _lifetimeCancellation.Token).ConfigureAwait(true);
            }
            catch (OperationCanceledException) when (_lifetimeCancellation.IsCancellationRequested)
            {
                // The filter catches cancellation only when it came from Dispose; a cancellation
                // from anywhere else falls through to the general catch and is logged as a
                // failure.
                NLogHelper.LogInfo(LogModuleType.AiBeautify, "【AiBeautify】Cancel 恢复画布回调被生命周期取消");
            }
            catch (Exception ex)
            {
                NLogHelper.LogError(LogModuleType.AiBeautify, "【AiBeautify】Cancel 恢复画布回调失败", ex);
            }
        }

        /// <summary>「撤回到原生成图」：弹二次确认 → Coordinator 回退布局引用到原生成图，节点留盘均不删，页态回到 OriginalUntouched。</summary>
        public void RevertToOriginalActive()
        {
            // The ids are captured now, so a confirmed revert targets the page that was active
            // when the button was pressed.
            var pl = _activePlayListUuid;
            var page = _activePageUuid;
            if (string.IsNullOrWhiteSpace(pl) || string.IsNullOrWhiteSpace(page))
            {
                HideOverlayAndClearSessionLock();
                return;
            }
            // The revert and the cleanup run only from the confirm callback; dismissing the dialog
            // leaves the overlay and the page unchanged.
            _errorPresenter.ConfirmRevert(
                confirm: () =>
                {
                    // A null PageCommand slot skips the revert but still hides the overlay and
                    // refreshes the capsule.
                    AiBeautifyServices.PageCommand?.RevertToOriginal(pl, page);
                    HideOverlayAndClearSessionLock();
                    _refreshCapsule();
                },
                cancel: null);
        }

        private void SyncOverlayToHostPageCore(string? hostPlayListUuid, string? hostPageUuid)
        {
            if (_disposed)
            {
                return;
            }

            // True only when both id pairs are non-blank and ordinally equal; with no active page
            // it is false.
            var hostIsTaskPage = IsSamePage(hostPlayListUuid, hostPageUuid, _activePlayListUuid, _activePageUuid);

            // 切走发起被美化页 → 摘宿主可视盖板（仅 IsOpen=false），任务后台继续；
            // 回页由下方按任务表态 TryPeekCached / Load 续显（Running/Downloading）或重放缓存态 DTO（Ready/错误）。
            if (IsBusy && !hostIsTaskPage)
            {
                NLogHelper.LogInfo(LogModuleType.AiBeautify,
                    $"【AiBeautify】切页摘 Overlay 可视 active={_activePlayListUuid}/{_activePageUuid} "
                    + $"host={hostPlayListUuid}/{hostPageUuid}");
                _hideOverlayVisual();
                _refreshCapsule();
                return;
            }

            // A host with no page gets no overlay changes; the busy-elsewhere case above has
            // already returned.
            if (string.IsNullOrWhiteSpace(hostPlayListUuid) || string.IsNullOrWhiteSpace(hostPageUuid))
            {
                return;
            }

            // Without a page query there is no row to read, so only the in-memory snapshot can
            // restore the overlay.
            var pageQuery = AiBeautifyServices.PageQuery;
            if (pageQuery == null)
            {
                if (IsBusy && hostIsTaskPage)
                {
                    ShowOrResumeOverlayFromSnapshot();
                }
                return;
            }

            // A cache hit goes straight to ApplyHostPageDto; a miss shows the snapshot overlay if
            // this is the running task's page, then starts a background prefetch.
            if (!pageQuery.TryPeekCached(hostPlayListUuid!, hostPageUuid!, out var dto))
            {
                if (IsBusy && hostIsTaskPage)
                {
                    ShowOrResumeOverlayFromSnapshot();
                }

                // The prefetch is not awaited; ObservePrefetchAndResyncAsync logs its errors and
                // posts a second sync for the same page when it finishes.
                _ = ObservePrefetchAndResyncAsync(hostPlayListUuid!, hostPageUuid!);
                return;
            }

            ApplyHostPageDto(dto, hostPlayListUuid!, hostPageUuid!);
        }

        /// <summary>
        /// Maps a cached page row to the overlay. In-progress rows resume or reattach, Failed shows
        /// the download failure cover, Canceled and MissingOriginalAsset show the beautify failure
        /// cover, Ready only marks the page viewed, and any other status changes nothing.
        /// </summary>
        private void ApplyHostPageDto(AiBeautifyPageDto? dto, string hostPlayListUuid, string hostPageUuid)
        {
            // A null row means the page has no beautify record, so nothing is shown.
            if (dto == null)
            {
                NLogHelper.LogDebug(LogModuleType.AiBeautify, $"【AiBeautify】Sync 无行 pl={hostPlayListUuid} page={hostPageUuid}");
                return;
            }

            switch (dto.BeautifyStatus)
            {
                case BeautifyStatus.Running:
                case BeautifyStatus.Downloading:
                    // Busy here already implies this is the task page, because the caller returns
                    // earlier when busy on another page; the extra check also requires non-blank
                    // active ids.
                    if (IsBusy && IsSamePage(hostPlayListUuid, hostPageUuid, _activePlayListUuid, _activePageUuid))
                    {
                        NLogHelper.LogInfo(LogModuleType.AiBeautify,
                            $"【AiBeautify】回页续 Overlay pl={hostPlayListUuid} page={hostPageUuid} "
                            + $"status={dto.BeautifyStatus} busy={IsBusy} snapshot={_hasProgressSnapshot}");
                        // When the row says Downloading but the snapshot is absent or still
                        // Running, the snapshot kind is switched to Downloading, keeping its step,
                        // subtitle and percent, so the overlay reopens in download mode.
                        if (dto.BeautifyStatus == BeautifyStatus.Downloading
                            && (!_hasProgressSnapshot || _lastKind != AiBeautifyTaskProgressKind.Downloading))
                        {
                            RememberProgress(
                                AiBeautifyTaskProgressKind.Downloading,
                                _lastStepIndex,
                                _lastSubtitle,
                                _lastDownloadPercent);
                        }

                        ShowOrResumeOverlayFromSnapshot();
                    }
                    else if (!IsBusy && !string.IsNullOrWhiteSpace(dto.TaskId))
                    {
                        // Idle with a stored task id: the task is resumed from the persisted row
                        // under the resume gate.
                        StartResumeFromPersisted(hostPlayListUuid, hostPageUuid, dto);
                    }

                    break;
                case BeautifyStatus.Failed:
                    // Failure covers appear only while idle, so a running task's overlay is never
                    // replaced by a stored failure.
                    if (!IsBusy)
                    {
                        // Adopts the host page as active so the Retry and Revert commands wired
                        // next act on it.
                        _activePlayListUuid = hostPlayListUuid;
                        _activePageUuid = hostPageUuid;
                        WireOverlayCommands(AiBeautifyServices.Task);
                        // A stored Failed status is shown as a download failure, whose primary
                        // button retries the download step instead of resubmitting.
                        ShowFailedDownloadOverlay();
                        _refreshCapsule();
                        MarkAiPageViewed(hostPlayListUuid, hostPageUuid);
                    }
                    break;
                case BeautifyStatus.Canceled:
                case BeautifyStatus.MissingOriginalAsset:
                    if (!IsBusy)
                    {
                        _activePlayListUuid = hostPlayListUuid;
                        _activePageUuid = hostPageUuid;
                        WireOverlayCommands(AiBeautifyServices.Task);
                        // Canceled and MissingOriginalAsset share the beautify failure cover,
                        // whose primary button resubmits through RunAsync.
                        ShowFailedOverlay();
                        _refreshCapsule();
                        MarkAiPageViewed(hostPlayListUuid, hostPageUuid);
                    }
                    break;
                case BeautifyStatus.Ready:
                    // A Ready page gets no overlay; it is only marked as viewed.
                    MarkAiPageViewed(hostPlayListUuid, hostPageUuid);
                    break;
            }
        }

        /// <summary>
        /// Runs the status feed call through TaskAsyncHelper.RunAsync without awaiting it; a null
        /// feed makes the call do nothing.
        /// </summary>
        private static void MarkAiPageViewed(string playListUuid, string pageUuid)
        {
            TaskAsyncHelper.RunAsync(() =>
                AiBeautifyServices.AiStatusFeed?.MarkAiPageViewed(playListUuid, pageUuid, AiPageFeatureKind.AiBeautify));
        }

        /// <summary>
        /// 启动续：再挂进度 Overlay → ResumeByTaskIdAsync。
        /// 互斥：_running（正常提交链）与 _resumeInFlight（续任务链）二者并存不可行——
        /// 续路经提交闸门会被永久挡死（ResumeByTaskId 为 Running/Downloading 发持久化后台/下载累积不超时，闸门永不释放）。
        /// </summary>
        private void StartResumeFromPersisted(string playListUuid, string pageUuid, AiBeautifyPageDto dto)
        {
            // Claims the resume gate. The gate is not per page, so a resume for any page is
            // skipped while another one is in flight.
            if (Interlocked.CompareExchange(ref _resumeInFlight, ResumeInFlight, ResumeIdle) != ResumeIdle)
            {
                NLogHelper.LogInfo(LogModuleType.AiBeautify, $"【AiBeautify】Resume skipped: already in flight pl={playListUuid} page={pageUuid}");
                return;
            }

            var task = AiBeautifyServices.Task;
            if (task == null)
            {
                // Releases the gate before returning, because no observer will run to release it.
                Interlocked.Exchange(ref _resumeInFlight, ResumeIdle);
                NLogHelper.LogInfo(LogModuleType.AiBeautify, "【AiBeautify】Resume skipped: Task service null");
                return;
            }

            NLogHelper.LogInfo(
                LogModuleType.AiBeautify,
                $"【AiBeautify】Resume from persisted pl={playListUuid} page={pageUuid} "
                + $"status={dto.BeautifyStatus} taskId={dto.TaskId}");
            _activePlayListUuid = playListUuid;
            _activePageUuid = pageUuid;
            // Re-arms Ready so the resumed task's Ready event can reach the callback once.
            ArmReadyDelivery();
            // Seeds the snapshot at step 1 with zero percent. A Downloading row gets the localized
            // downloading subtitle and a Running row gets none, so the overlay below starts in the
            // matching mode.
            if (dto.BeautifyStatus == BeautifyStatus.Downloading)
            {
                RememberProgress(
                    AiBeautifyTaskProgressKind.Downloading,
                    stepIndex: 1,
                    subtitle: ResourceDictionaryManager.GetResource("AiBeautify_Overlay_Downloading"),
                    downloadPercent: 0d);
            }
            else
            {
                RememberProgress(AiBeautifyTaskProgressKind.Running, stepIndex: 1, subtitle: null, downloadPercent: 0d);
            }

            WireOverlayCommands(task);
            // Shows the overlay from the seeded snapshot before subscribing, so the first progress
            // event updates an overlay that already exists.
            ShowOrResumeOverlayFromSnapshot();
            task.ProgressChanged -= OnTaskProgress;
            task.ProgressChanged += OnTaskProgress;
            // Started without awaiting so the UI-thread caller returns at once; ObserveResumeAsync
            // is responsible for releasing the gate.
            _ = ObserveResumeAsync(task, playListUuid, pageUuid);
        }

        /// <summary>
        /// Awaits the resume and hides the overlay when it reports false or throws; at the end it
        /// always settles the progress subscription and releases the resume gate.
        /// </summary>
        private async Task ObserveResumeAsync(IAiBeautifyTaskService task, string playListUuid, string pageUuid)
        {
            try
            {
                // ConfigureAwait(true) keeps the cleanup below on the captured context, where the
                // overlay callbacks run.
                var ok = await task.ResumeByTaskIdAsync(playListUuid, pageUuid, _lifetimeCancellation.Token).ConfigureAwait(true);
                if (!ok)
                {
                    NLogHelper.LogInfo(LogModuleType.AiBeautify, $"【AiBeautify】Resume returned false pl={playListUuid} page={pageUuid}");
                    // After Dispose the host callbacks are not called.
                    if (!_disposed)
                    {
                        HideOverlayAndClearSessionLock();
                        _refreshCapsule();
                    }
                }
            }
            catch (OperationCanceledException) when (_lifetimeCancellation.IsCancellationRequested)
            {
                NLogHelper.LogInfo(LogModuleType.AiBeautify, $"【AiBeautify】Resume cancelled by lifecycle pl={playListUuid} page={pageUuid}");
            }
            catch (Exception ex)
            {
                NLogHelper.LogError(LogModuleType.AiBeautify, $"【AiBeautify】Resume UI observe failed pl={playListUuid} page={pageUuid}", ex);
                if (!_disposed)
                {
                    HideOverlayAndClearSessionLock();
                    _refreshCapsule();
                }
            }
            finally
            {
                // Uses the current service slot; if the slot is null, settling the subscription is
                // skipped but the gate is still released.
                var taskResume = AiBeautifyServices.Task;
                if (taskResume != null)
                {
                    FinalizeResumeProgressSubscription(taskResume, playListUuid, pageUuid);
                }
                Interlocked.Exchange(ref _resumeInFlight, ResumeIdle);
            }
        }

        /// <summary>续链收尾订阅管理（可测，避免长跑 ObserveResume）。返回 true=保留订阅供续跑在主进程继续进度。</summary>
        internal bool FinalizeResumeProgressSubscription(IAiBeautifyTaskService svc, string playListUuid, string pageUuid)
        {
            // Decides whether to keep listening after the resume call returns. The page is first
            // recorded as attached, and the subscription stays only if the service still runs the
            // task in this process and no other page has taken the attached pair since.
            ArgumentNullException.ThrowIfNull(svc);
            if (!_disposed)
            {
                lock (_progressGate)
                {
                    _attachedPlayListUuid = playListUuid;
                    _attachedPageUuid = pageUuid;
                }
            }

            var keepSubscribed = !_disposed && svc.IsRunningInProcess(playListUuid, pageUuid);
            if (keepSubscribed)
            {
                lock (_progressGate)
                {
                    // Re-checks under the lock because a terminal event may have cleared the pair
                    // between the assignment above and this check.
                    if (!IsSamePage(_attachedPlayListUuid, _attachedPageUuid, playListUuid, pageUuid))
                    {
                        keepSubscribed = false;
                    }
                }
            }

            // Example: a resume for A/P returns while the service still runs A/P. The pair is A/P,
            // true is returned, and later the Ready event for A/P clears the pair and detaches
            // through ReleaseAttachedSubscriptionOnTerminal.
            if (keepSubscribed)
            {
                NLogHelper.LogInfo(
                    LogModuleType.AiBeautify,
                    $"【AiBeautify】Resume attached to in-process task, keep progress subscription pl={playListUuid} page={pageUuid}");
                return true;
            }

            // Otherwise the pair is cleared only if it still names this page, so an attachment
            // made since for another page is kept; then the handler is detached from the service.
            lock (_progressGate)
            {
                if (IsSamePage(_attachedPlayListUuid, _attachedPageUuid, playListUuid, pageUuid))
                {
                    _attachedPlayListUuid = null;
                    _attachedPageUuid = null;
                }
            }

            svc.ProgressChanged -= OnTaskProgress;
            NLogHelper.LogDebug(
                LogModuleType.AiBeautify,
                $"【AiBeautify】Resume observe end, unsubscribe progress pl={playListUuid} page={pageUuid} disposed={_disposed}");
            return false;
        }

        /// <summary>测试专用：只挂进度回调，避免用真实 ResumeObserve 长跑测门控回归。</summary>
        internal void SubscribeProgressForTests(IAiBeautifyTaskService svc)
        {
            // Removes and then adds, so calling it repeatedly leaves a single subscription.
            ArgumentNullException.ThrowIfNull(svc);
            svc.ProgressChanged -= OnTaskProgress;
            svc.ProgressChanged += OnTaskProgress;
        }

        /// <summary>
        /// The prefetch runs on the thread pool with ConfigureAwait(false). The resync is posted
        /// back to the UI dispatcher and is skipped after Dispose or lifetime cancellation.
        /// </summary>
        private async Task ObservePrefetchAndResyncAsync(string playListUuid, string pageUuid)
        {
            try
            {
                // A null PageQuery makes the prefetch do nothing, and the resync still runs.
                await Task.Run(() => AiBeautifyServices.PageQuery?.PrefetchIntoCache(playListUuid, pageUuid))
                    .ConfigureAwait(false);
                if (_disposed || _lifetimeCancellation.IsCancellationRequested)
                {
                    return;
                }

                UiDispatcherProvider.Post(
                    () => SyncOverlayToHostPageCore(playListUuid, pageUuid),
                    UiDispatchPriority.Normal);
            }
            catch (Exception ex)
            {
                NLogHelper.LogError(LogModuleType.AiBeautify, $"【AiBeautify】Sync 预取页态失败 pl={playListUuid} page={pageUuid}", ex);
            }
        }

        /// <summary>
        /// Clears the session lock for whichever playlist is active at call time, then asks the
        /// host to hide the overlay.
        /// </summary>
        private void HideOverlayAndClearSessionLock()
        {
            AiBeautifyListLockHelper.SetSessionLock(_activePlayListUuid, false);
            _hideOverlay();
        }

        private void ApplySessionLock()
        {
            AiBeautifyListLockHelper.SetSessionLock(_activePlayListUuid, true);
        }

        private void ShowRunningOverlayFresh()
        {
            // A fresh submit first tries a normal claim and, when another owner holds the overlay,
            // asks to preempt it. If both fail, nothing below runs and the task proceeds without a
            // visible overlay.
            if (!_tryBeginBeautifyOverlay() && !_preemptBeautifyOverlay())
            {
                NLogHelper.LogInfo(LogModuleType.AiBeautify, "【AiBeautify】Overlay Running 占用失败（互斥）");
                return;
            }

            _ensureOverlayMounted();
            var state = _overlay;
            // Steps are reset, seeded with the five localized labels, and then set to the
            // submitting step, so the title and subtitle already show submitting when Mode
            // switches to Running.
            state.ResetStepsPending();
            SeedBeautifyOverlayChrome(state);
            state.EnterSubmittingStep(
                ResourceDictionaryManager.GetResource("AiBeautify_Overlay_Title"),
                ResourceDictionaryManager.GetResource("AiBeautify_Overlay_SubmittingSubtitle"));
            // Anchors the elapsed time at the moment of submit, in UTC.
            state.SetElapsedAnchorUtc(DateTime.UtcNow, true);
            state.Mode = AiOverlayMode.Running;
            _setOverlayBusy(true);
            ApplySessionLock();
            // Records step 0 with the submitting subtitle, so switching pages and back during
            // submission shows the same state.
            RememberProgress(
                AiBeautifyTaskProgressKind.Running,
                stepIndex: 0,
                subtitle: ResourceDictionaryManager.GetResource("AiBeautify_Overlay_SubmittingSubtitle"),
                downloadPercent: 0d);
            NLogHelper.LogInfo(LogModuleType.AiBeautify, "【AiBeautify】Overlay Running shown");
            NotifyStatusDotChanged();
        }

        /// <summary>盖板出现时立即触发进行中状态点反查（此刻 DB 已有进行中任务，反查可命中）。</summary>
        private void NotifyStatusDotChanged()
        {
            // A failing status feed is logged and swallowed, so it cannot break the overlay that
            // was just shown.
            try
            {
                AiBeautifyServices.AiStatusFeed?.OnBeautifyRowChanged(_activePlayListUuid, _activePageUuid);
            }
            catch (Exception ex)
            {
                NLogHelper.LogError(LogModuleType.AiBeautify, $"【AiBeautify】Status dot notify failed pl={_activePlayListUuid} page={_activePageUuid}", ex);
            }
        }

        private void ShowOrResumeOverlayFromSnapshot()
        {
            // Unlike a fresh submit, a resumed overlay never preempts another owner; if the claim
            // fails, the overlay stays hidden until a later attempt.
            if (!_tryBeginBeautifyOverlay())
            {
                NLogHelper.LogInfo(LogModuleType.AiBeautify, "【AiBeautify】续 Overlay 占用失败（互斥）");
                return;
            }

            _ensureOverlayMounted();
            var task = AiBeautifyServices.Task;
            if (task != null)
            {
                WireOverlayCommands(task);
            }

            var state = _overlay;
            SeedBeautifyOverlayChrome(state);
            // A Downloading snapshot reopens the download cover with the stored title and percent;
            // a null or blank subtitle falls back to the localized downloading title.
            if (_hasProgressSnapshot && _lastKind == AiBeautifyTaskProgressKind.Downloading)
            {
                state.Mode = AiOverlayMode.Downloading;
                state.DownloadTitle = string.IsNullOrWhiteSpace(_lastSubtitle)
                    ? ResourceDictionaryManager.GetResource("AiBeautify_Overlay_Downloading")
                    : _lastSubtitle;
                state.DownloadPercent = _lastDownloadPercent;
                state.CancelText = ResourceDictionaryManager.GetResource("AiCommon_Overlay_Cancel");
            }
            else
            {
                state.Mode = AiOverlayMode.Running;
                // With a snapshot, the stored subtitle and step are replayed; a blank subtitle
                // leaves the current subtitle stream as it is.
                if (_hasProgressSnapshot)
                {
                    if (!string.IsNullOrWhiteSpace(_lastSubtitle))
                    {
                        state.SubtitleStream = _lastSubtitle;
                    }
                    // ApplyStepIndex returns the UI step index, which SyncOverlayTitleToStep
                    // clamps and then uses to copy that step's label into the title.
                    SyncOverlayTitleToStep(state.ApplyStepIndex(_lastStepIndex));
                }
                else
                {
                    // Without a snapshot the overlay restarts at the submitting step, as on a
                    // fresh submit.
                    state.ResetStepsPending();
                    state.EnterSubmittingStep(
                        ResourceDictionaryManager.GetResource("AiBeautify_Overlay_Title"),
                        ResourceDictionaryManager.GetResource("AiBeautify_Overlay_SubmittingSubtitle"));
                }
            }

            _setOverlayBusy(true);
            ApplySessionLock();
            NLogHelper.LogInfo(
                LogModuleType.AiBeautify,
                $"【AiBeautify】Overlay resumed mode={state.Mode} step={_lastStepIndex} snapshot={_hasProgressSnapshot}");
        }

        /// <summary>
        /// Sets the overlay title, seeds the step list from the five localized step labels and sets
        /// the cancel text; both fresh and resumed overlays call it.
        /// </summary>
        private static void SeedBeautifyOverlayChrome(AiCommonOverlayViewModel state)
        {
            state.Title = ResourceDictionaryManager.GetResource("AiBeautify_Overlay_Title");
            state.EnsureBeautifyStepsSeeded(
                ResourceDictionaryManager.GetResource("AiBeautify_Overlay_Step0"),
                ResourceDictionaryManager.GetResource("AiBeautify_Overlay_Step1"),
                ResourceDictionaryManager.GetResource("AiBeautify_Overlay_Step2"),
                ResourceDictionaryManager.GetResource("AiBeautify_Overlay_Step3"),
                ResourceDictionaryManager.GetResource("AiBeautify_Overlay_Step4"));
            state.CancelText = ResourceDictionaryManager.GetResource("AiCommon_Overlay_Cancel");
        }

        private void SyncOverlayTitleToStep(int uiStepIndex)
        {
            // Clamps the index into the step list: with 5 steps, index 7 maps to 4 and -1 maps to
            // 0. With no steps the upper bound is -1 and Math.Clamp throws ArgumentException, so
            // the steps must be seeded before this runs.
            var mapped = Math.Clamp(uiStepIndex, 0, _overlay.Steps.Count - 1);
            _overlay.Title = _overlay.Steps[mapped].Label;
        }

        private void ShowFailedOverlay()
        {
            // Failure covers appear only on the page that started the task; on any other page only
            // the visual cover is removed.
            if (!IsHostShowingPage(_activePlayListUuid, _activePageUuid))
            {
                NLogHelper.LogInfo(LogModuleType.AiBeautify, $"【AiBeautify】失败盖板跳过：宿主不在发起页 active={_activePlayListUuid}/{_activePageUuid}");
                _hideOverlayVisual();
                return;
            }

            // There is no preemption here: another overlay owner keeps the screen.
            if (!_tryBeginBeautifyOverlay())
            {
                NLogHelper.LogInfo(LogModuleType.AiBeautify, "【AiBeautify】失败 Overlay 占用失败（互斥）");
                return;
            }

            _ensureOverlayMounted();
            var state = _overlay;
            state.Failed.Message = ResourceDictionaryManager.GetResource("AiBeautify_Overlay_FailBeautify");
            state.Failed.PrimaryText = ResourceDictionaryManager.GetResource("AiBeautify_Overlay_RetryBeautify");
            state.Failed.SecondaryText = ResourceDictionaryManager.GetResource("AiBeautify_Overlay_Revert");
            // FailedBeautify makes the primary button resubmit through RetryAsync, while the
            // secondary button reverts.
            state.Mode = AiOverlayMode.FailedBeautify;
            _setOverlayBusy(true);
            ApplySessionLock();
        }

        private void ShowFailedDownloadOverlay()
        {
            if (!IsHostShowingPage(_activePlayListUuid, _activePageUuid))
            {
                NLogHelper.LogInfo(LogModuleType.AiBeautify, $"【AiBeautify】下载失败盖板跳过：宿主不在发起页 active={_activePlayListUuid}/{_activePageUuid}");
                _hideOverlayVisual();
                return;
            }

            if (!_tryBeginBeautifyOverlay())
            {
                NLogHelper.LogInfo(LogModuleType.AiBeautify, "【AiBeautify】下载失败 Overlay 占用失败（互斥）");
                return;
            }

            _ensureOverlayMounted();
            var state = _overlay;
            state.Failed.Message = ResourceDictionaryManager.GetResource("AiBeautify_Overlay_FailDownload");
            state.Failed.PrimaryText = ResourceDictionaryManager.GetResource("AiBeautify_Overlay_RetryDownload");
            state.Failed.SecondaryText = ResourceDictionaryManager.GetResource("AiBeautify_Overlay_Revert");
            // FailedDownload makes the primary button call RetryLocalizeFromFailedAsync instead of
            // resubmitting.
            state.Mode = AiOverlayMode.FailedDownload;
            _setOverlayBusy(true);
            ApplySessionLock();
        }

        private void WireOverlayCommands(IAiBeautifyTaskService task)
        {
            // The commands are replaced on every call, so they always act through this entry. The
            // cancel button only opens a confirmation, and CancelActiveAsync runs after the user
            // confirms.
            _overlay.CancelCommand = new DelegateCommand<object>(_ =>
            {
                NLogHelper.LogInfo(LogModuleType.AiBeautify, "【AiBeautify】Overlay 取消点击 → 确认框");
                _errorPresenter.ConfirmExitUnfinishedAsync(() =>
                {
                    NLogHelper.LogInfo(LogModuleType.AiBeautify, "【AiBeautify】Overlay 取消已确认");
                    return CancelActiveAsync();
                }, () =>
                {
                    NLogHelper.LogInfo(LogModuleType.AiBeautify, "【AiBeautify】Overlay 取消已放弃");
                });
            });
            _overlay.RetryPrimaryCommand = new DelegateCommand<object>(async _ =>
            {
                // The branch is chosen from the overlay mode at click time, not when the command
                // is wired.
                if (_overlay.Mode == AiOverlayMode.FailedDownload)
                {
                    await RetryLocalizeFromFailedAsync().ConfigureAwait(true);
                }
                else
                {
                    await RetryAsync().ConfigureAwait(true);
                }
            });
            // The secondary button always reverts, through its own confirmation dialog.
            _overlay.RetrySecondaryCommand = new DelegateCommand<object>(_ => RevertToOriginalActive());
        }

        /// <summary>
        /// Retries the failed download step under the resume gate rather than the submit gate, so
        /// it counts toward IsBusy through _resumeInFlight.
        /// </summary>
        private async Task RetryLocalizeFromFailedAsync()
        {
            var task = AiBeautifyServices.Task;
            var pl = _activePlayListUuid;
            var page = _activePageUuid;
            // Without a service or an active page, only the capsule is refreshed.
            if (task == null || string.IsNullOrWhiteSpace(pl) || string.IsNullOrWhiteSpace(page))
            {
                NLogHelper.LogInfo(LogModuleType.AiBeautify, "【AiBeautify】RetryLocalize skipped: no context");
                _refreshCapsule();
                return;
            }

            // A retry while a resume or another retry is in flight shows the
            // wait-for-previous-task message.
            if (Interlocked.CompareExchange(ref _resumeInFlight, ResumeInFlight, ResumeIdle) != ResumeIdle)
            {
                PresentWaitPreviousTask();
                return;
            }

            try
            {
                WireOverlayCommands(task);
                task.ProgressChanged -= OnTaskProgress;
                task.ProgressChanged += OnTaskProgress;
                // A false result is only logged; the overlay is left to whatever progress events
                // follow.
                if (!await task.RetryLocalizeAsync(pl, page, _lifetimeCancellation.Token).ConfigureAwait(true) && !_disposed)
                {
                    NLogHelper.LogInfo(LogModuleType.AiBeautify, $"【AiBeautify】RetryLocalize returned false pl={pl} page={page}");
                }
            }
            catch (OperationCanceledException) when (_lifetimeCancellation.IsCancellationRequested)
            {
                NLogHelper.LogInfo(LogModuleType.AiBeautify, "【AiBeautify】RetryLocalize cancelled by lifecycle");
            }
            catch (Exception ex)
            {
                NLogHelper.LogError(LogModuleType.AiBeautify, "【AiBeautify】RetryLocalize UI failed", ex);
                if (!_disposed)
                {
                    // An unexpected exception puts the download failure cover back so the user can
                    // try again.
                    ShowFailedDownloadOverlay();
                }
            }
            finally
            {
                // Releases the gate and refreshes the capsule on every exit.
                Interlocked.Exchange(ref _resumeInFlight, ResumeIdle);
                _refreshCapsule();
            }
        }

        /// <summary>
        /// Event handlers cannot be awaited, so the work is started and observed without blocking
        /// the service that raised the event.
        /// </summary>
        private void OnTaskProgress(AiBeautifyTaskProgressEvent ev)
        {
            _ = ObserveTaskProgressAsync(ev);
        }

        private async Task ObserveTaskProgressAsync(AiBeautifyTaskProgressEvent ev)
        {
            try
            {
                // ConfigureAwait(false) lets the code after this continue on a pool thread; UI
                // work inside the handler is dispatched separately.
                await HandleTaskProgressAsync(ev).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                NLogHelper.LogError(LogModuleType.AiBeautify, "【AiBeautify】Entry progress callback failed", ex);
            }

            // Runs after the try, so a terminal event still releases an attached subscription even
            // when handling threw.
            ReleaseAttachedSubscriptionOnTerminal(ev);
        }

        /// <summary>续任务附着后进度订阅挂在 Task 单例上，不解绑会跨页串扰 → 终态解绑。</summary>
        internal void ReleaseAttachedSubscriptionOnTerminal(AiBeautifyTaskProgressEvent ev, IAiBeautifyTaskService? progressSource = null)
        {
            // Only Ready, Canceled and Failed end a task; Running and Downloading events keep the
            // subscription.
            if (ev.Kind is not (AiBeautifyTaskProgressKind.Ready
                or AiBeautifyTaskProgressKind.Canceled
                or AiBeautifyTaskProgressKind.Failed))
            {
                return;
            }

            lock (_progressGate)
            {
                // Events for pages other than the attached one leave the attached pair and the
                // subscription untouched.
                if (!IsSamePage(_attachedPlayListUuid, _attachedPageUuid, ev.PlayListUuid, ev.PageUuid))
                {
                    return;
                }

                _attachedPlayListUuid = null;
                _attachedPageUuid = null;
            }

            // Tests pass their own service through progressSource; otherwise the current static
            // slot is used.
            var task = progressSource ?? AiBeautifyServices.Task;
            if (task != null)
            {
                task.ProgressChanged -= OnTaskProgress;
            }
            NLogHelper.LogInfo(
                LogModuleType.AiBeautify,
                $"【AiBeautify】Attached task terminal kind={ev.Kind}, unsubscribe progress pl={ev.PlayListUuid} page={ev.PageUuid}");
        }

        /// <summary>任务事件收敛：拆分前订阅 UI Thread 直改，视图复用缓存/聚焦，宿主金路径唯一入口。</summary>
        internal async Task HandleTaskProgressAsync(AiBeautifyTaskProgressEvent ev)
        {
            // Stops once Dispose has cancelled the lifetime token, so late events do not touch the
            // overlay.
            ArgumentNullException.ThrowIfNull(ev);
            if (_lifetimeCancellation.IsCancellationRequested)
            {
                return;
            }

            // UI updates run inline on the UI thread or are posted; the Ready callback below then
            // starts without waiting for a posted update to run.
            if (UiDispatcherProvider.IsOnUiThread())
            {
                ApplyTaskProgressOnUi();
            }
            else
            {
                UiDispatcherProvider.Post(ApplyTaskProgressOnUi, UiDispatchPriority.Normal);
            }

            // Example: two Ready events for one submit. The first sets _readyDelivered under the
            // lock and runs _onReady; the second finds the flag set and returns. The next submit
            // re-arms it through ArmReadyDelivery.
            if (ev.Kind == AiBeautifyTaskProgressKind.Ready && _onReady != null)
            {
                lock (_progressGate)
                {
                    if (_disposed || _readyDelivered)
                    {
                        return;
                    }

                    _readyDelivered = true;
                }

                try
                {
                    // Awaited with the lifetime token so Dispose can cancel a long Ready handler;
                    // because of ConfigureAwait(false), the code after it may not run on the UI
                    // thread.
                    await _onReady(ev, _lifetimeCancellation.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (_lifetimeCancellation.IsCancellationRequested)
                {
                    NLogHelper.LogInfo(LogModuleType.AiBeautify, "【AiBeautify】Entry Ready callback cancelled by lifecycle");
                }
                catch (Exception ex)
                {
                    NLogHelper.LogError(LogModuleType.AiBeautify, "【AiBeautify】Entry Ready callback failed", ex);
                }
            }

            void ApplyTaskProgressOnUi()
            {
                // Visibility is judged against the page the host shows when this update runs,
                // which may differ from the page shown when the event was raised.
                var hostIsTaskPage = IsHostShowingPage(ev.PlayListUuid, ev.PageUuid);
                switch (ev.Kind)
                {
                    case AiBeautifyTaskProgressKind.Running:
                        // The snapshot is updated even off the task page, so returning later
                        // replays the latest step; Running snapshots carry 0 percent.
                        RememberProgress(ev.Kind, ev.StepIndex, ev.Subtitle, 0d);
                        NLogHelper.LogDebug(
                            LogModuleType.AiBeautify,
                            $"【AiBeautify】Entry OnProgress Running step={ev.StepIndex} subtitle={ev.Subtitle} "
                            + $"mode={_overlay.Mode} visible={hostIsTaskPage}");
                        if (hostIsTaskPage)
                        {
                            // Reopens the overlay from the snapshot just written if it was hidden
                            // or in another mode.
                            if (_overlay.Mode != AiOverlayMode.Running)
                            {
                                ShowOrResumeOverlayFromSnapshot();
                            }

                            if (!string.IsNullOrWhiteSpace(ev.Subtitle))
                            {
                                _overlay.SubtitleStream = ev.Subtitle;
                            }

                            // The step and the title advance together: the step index is applied,
                            // then the title becomes that step's label.
                            SyncOverlayTitleToStep(_overlay.ApplyStepIndex(ev.StepIndex));
                        }
                        break;
                    case AiBeautifyTaskProgressKind.Downloading:
                        // The raw subtitle is stored in the snapshot, while the cover below passes
                        // it to GetResource as a key.
                        RememberProgress(ev.Kind, ev.StepIndex, ev.Subtitle, ev.DownloadPercent);
                        // The download cover is shown only on the task page and only if the
                        // overlay can be claimed without preemption.
                        if (hostIsTaskPage && _tryBeginBeautifyOverlay())
                        {
                            _ensureOverlayMounted();
                            _overlay.Mode = AiOverlayMode.Downloading;
                            _overlay.DownloadTitle = string.IsNullOrWhiteSpace(ev.Subtitle)
                                ? ResourceDictionaryManager.GetResource("AiBeautify_Overlay_Downloading")
                                : ResourceDictionaryManager.GetResource(ev.Subtitle!);
                            _overlay.DownloadPercent = ev.DownloadPercent;
                            _overlay.CancelText = ResourceDictionaryManager.GetResource("AiCommon_Overlay_Cancel");
                            _setOverlayBusy(true);
                            ApplySessionLock();
                        }
                        break;
                    case AiBeautifyTaskProgressKind.Ready:
                        NLogHelper.LogInfo(LogModuleType.AiBeautify, $"【AiBeautify】Entry UI Ready pl={ev.PlayListUuid} page={ev.PageUuid} visible={hostIsTaskPage}");
                        // Ready clears the snapshot and the lock and refreshes the capsule; the
                        // canvas switch itself is left to the Ready callback.
                        ClearProgressSnapshot();
                        HideOverlayAndClearSessionLock();
                        _refreshCapsule();
                        break;
                    case AiBeautifyTaskProgressKind.Failed:
                        NLogHelper.LogInfo(LogModuleType.AiBeautify, $"【AiBeautify】Entry UI Failed pl={ev.PlayListUuid} page={ev.PageUuid} code={ev.ErrorCode} visible={hostIsTaskPage}");
                        // Codes that the business-code helper classes as local download failures
                        // clear the snapshot. On the task page, -997 opens the download failure
                        // cover and any other such code opens the beautify failure cover.
                        if (ev.ErrorCode is { } failLocalCode && AiCommonBusinessCodes.IsLocalDownloadFailCode(failLocalCode))
                        {
                            ClearProgressSnapshot();
                            if (hostIsTaskPage)
                            {
                                if (failLocalCode == -997)
                                {
                                    ShowFailedDownloadOverlay();
                                }
                                else
                                {
                                    ShowFailedOverlay();
                                }
                            }
                            else
                            {
                                _hideOverlayVisual();
                            }

                            _refreshCapsule();
                        }
                        else if (ev.ErrorCode == -995)
                        {
                            // Code -995 is handled as a beautify failure: the snapshot is cleared,
                            // the failure cover opens on the task page, and the visual is removed
                            // elsewhere.
                            ClearProgressSnapshot();
                            if (hostIsTaskPage)
                            {
                                ShowFailedOverlay();
                            }
                            else
                            {
                                _hideOverlayVisual();
                            }

                            _refreshCapsule();
                        }
                        else if (ev.ErrorCode is { } failUiCode)
                        {
                            // Off the task page, other codes show no dialog; only the visual is
                            // removed, and the snapshot is kept.
                            if (!hostIsTaskPage)
                            {
                                _hideOverlayVisual();
                                _refreshCapsule();
                            }
                            else
                            {
                                // On the task page the code is presented first, and then either
                                // the session ends or the failure cover opens.
                                _errorPresenter.PresentBusinessCode(failUiCode);
                                // 统一错误处理：未登录/会话失效 → 弹窗后回到未美化态
                                //（与自动化一致停在未美化态，提交前已拒绝无副作用）
                                if (failUiCode is AiCommonBusinessCodes.Business401TokenExpired
                                    or AiCommonBusinessCodes.Business60008NotLogin
                                    or AiCommonBusinessCodes.Business60009LoginVerificationFailed
                                    or AiCommonBusinessCodes.Business60012WaitPreviousTask
                                    or 1001005)
                                {
                                    ClearProgressSnapshot();
                                    HideOverlayAndClearSessionLock();
                                    _refreshCapsule();
                                }
                                else
                                {
                                    // Any other code leaves a retry or revert choice on the
                                    // beautify failure cover.
                                    ShowFailedOverlay();
                                    _refreshCapsule();
                                }
                            }
                        }
                        else if (hostIsTaskPage)
                        {
                            // A failure without a code opens the beautify failure cover on the
                            // task page; elsewhere only the visual is removed.
                            ShowFailedOverlay();
                            _refreshCapsule();
                        }
                        else
                        {
                            _hideOverlayVisual();
                            _refreshCapsule();
                        }
                        break;
                    case AiBeautifyTaskProgressKind.Canceled:
                        // Cancellation ends the session on every page: the snapshot is cleared,
                        // the overlay hidden and the lock released.
                        ClearProgressSnapshot();
                        HideOverlayAndClearSessionLock();
                        _refreshCapsule();
                        break;
                }
            }
        }

        public void Dispose()
        {
            // Setting the flag under _progressGate makes Dispose idempotent and lets the Ready
            // path, which checks the flag under the same lock, stop starting callbacks.
            lock (_progressGate)
            {
                if (_disposed)
                {
                    return;
                }

                _disposed = true;
            }

            var task = AiBeautifyServices.Task;
            if (task != null)
            {
                // Detaches from the current service slot; events already dispatched may still run,
                // and they stop at the lifetime cancellation check.
                task.ProgressChanged -= OnTaskProgress;
            }
            if (_activePlayListUuid != null && _activePageUuid != null)
            {
                // Only logs whether the task still runs in this process; the task itself is not
                // cancelled here.
                var inProcess = task?.IsRunningInProcess(_activePlayListUuid, _activePageUuid) ?? false;
                NLogHelper.LogInfo(
                    LogModuleType.AiBeautify,
                    $"【AiBeautify】Entry disposed, unsubscribe progress pl={_activePlayListUuid} page={_activePageUuid} inProcess={inProcess}");
            }
            // Releases the session lock for the active playlist even when no task ran; a null id
            // is passed through as it is.
            AiBeautifyListLockHelper.SetSessionLock(_activePlayListUuid, false);
            // Cancels before disposing so that pending resume, retry and Ready work sees the
            // cancellation.
            _lifetimeCancellation.Cancel();
            _lifetimeCancellation.Dispose();
        }

        /// <summary>
        /// Marks the snapshot present and overwrites the kind, step, subtitle and percent in one
        /// call, so a replay never mixes fields from two events.
        /// </summary>
        private void RememberProgress(
            AiBeautifyTaskProgressKind kind,
            int stepIndex,
            string? subtitle,
            double downloadPercent)
        {
            _hasProgressSnapshot = true;
            _lastKind = kind;
            _lastStepIndex = stepIndex;
            _lastSubtitle = subtitle;
            _lastDownloadPercent = downloadPercent;
        }

        /// <summary>
        /// Resets to the empty snapshot: no data, Running kind, step 0, no subtitle and 0 percent.
        /// ShowOrResumeOverlayFromSnapshot then starts from the submitting step.
        /// </summary>
        private void ClearProgressSnapshot()
        {
            _hasProgressSnapshot = false;
            _lastKind = AiBeautifyTaskProgressKind.Running;
            _lastStepIndex = 0;
            _lastSubtitle = null;
            _lastDownloadPercent = 0d;
        }

        private bool IsHostShowingPage(string? playListUuid, string? pageUuid)
        {
            // Asks the host for its current page on every call; with no page it reports false.
            var host = _getContext();
            if (host == null)
            {
                return false;
            }

            return IsSamePage(host.Value.playListUuid, host.Value.pageUuid, playListUuid, pageUuid);
        }

        /// <summary>
        /// Example: (A, P) against (A, P) is true, but against (a, P) it is false, because the
        /// comparison is ordinal and case-sensitive. A blank left playlist or page is always false,
        /// even against an equally blank right side.
        /// </summary>
        private static bool IsSamePage(string? leftPlayList, string? leftPage, string? rightPlayList, string? rightPage)
        {
            return !string.IsNullOrWhiteSpace(leftPlayList)
                   && !string.IsNullOrWhiteSpace(leftPage)
                   && string.Equals(leftPlayList, rightPlayList, StringComparison.Ordinal)
                   && string.Equals(leftPage, rightPage, StringComparison.Ordinal);
        }

        /// <summary>
        /// Turns the presenter's callback dialog into an awaitable bool: confirm completes it with
        /// true and cancel with false, and TrySetResult ignores any second callback.
        /// </summary>
        private Task<bool> ConfirmDeleteUnsupportedAsync()
        {
            var tcs = new TaskCompletionSource<bool>();
            _errorPresenter.ConfirmDeleteUnsupported(
                confirm: () => tcs.TrySetResult(true),
                cancel: () => tcs.TrySetResult(false));
            return tcs.Task;
        }
    }
}
