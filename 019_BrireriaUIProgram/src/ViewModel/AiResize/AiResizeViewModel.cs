/*
 * Offers an AI resize of the current canvas page after a template is applied, runs the cloud job
 * through IAiResizeService and mirrors its progress in an overlay shared through IAiOverlayHost.
 * Three offer fields decide when the button shows; edits, page changes, publishing and beautify
 * clear them. The running fields and _isRunningLocal record which playlist page owns the job on
 * screen. _runGeneration is incremented whenever a run starts, is taken over or its overlay ends,
 * so callbacks, catch blocks and finally blocks of an older run check it and back off. BindHost
 * must come before any click does work. SyncToCurrentPageAsync rebuilds the overlay from the
 * service's session or persisted rows after page switches, panel rebuilds or restarts, and every
 * failure is routed by error code to a login prompt, a wait dialog, a toast, an upgrade window or
 * a failed overlay with retry.
 */
using Config;
using Config.Models;
using Microsoft.Practices.Composite.Presentation.Commands;
using Brireria.Base.Log;
using Brireria.Base.Threading;
using Brireria.Base.Uitls.Models;
using Brireria.Base.Utils.Helper;
using Brireria.BLL.Cloud.AiResize;
using Brireria.BLL.Cloud.AiResize.Models;
using Brireria.Core.Program.Model.Data;
using Brireria.Core.TemplateAi;
using Brireria.UI.Common.Component.Windows;
using Brireria.UI.Common.Enum;
using Brireria.UI.Common.View;
using Brireria.UI.Program.AiCommon;
using Brireria.UI.Program.AiBeautify;
using Brireria.UI.Program.Interfaces;
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;

namespace Brireria.UI.Program.ViewModel.AiResize;

/// <summary>
/// 画布区 AI 自适应按钮 ViewModel（M 仅灰点可见性）。
/// </summary>
public sealed class AiResizeViewModel : ViewModelBase
{
    /// <summary>
    /// Decides from design and program sizes whether the resize button should be offered at all.
    /// </summary>
    private readonly IAiResizeEligibilityCore _eligibility;
    private readonly IAiResizeService _service;
    /// <summary>
    /// Shared login check, used before submitting and when a result reports a login error.
    /// </summary>
    private readonly AiCommonLoginRound _loginRound = new AiCommonLoginRound();
    /// <summary>
    /// Used only to present the version-too-low business code.
    /// </summary>
    private readonly AiCommonErrorPresenter _errorPresenter = new AiCommonErrorPresenter();

    /// <summary>
    /// Backing field for IsButtonVisible, which is changed only through the property so bindings
    /// are notified.
    /// </summary>
    private bool _isButtonVisible;
    private bool _isRunningLocal;
    /// <summary>
    /// Starts true. DetachUi sets it false, which makes progress, success and failure handling skip
    /// UI work while the cloud job keeps running.
    /// </summary>
    private bool _uiAttached = true;
    /// <summary>
    /// The offer fields name the playlist, page and template JSON the button would resize;
    /// ClearOffer resets all three and -1 means no offered page.
    /// </summary>
    private string? _offerPlaylistUuid;
    private string? _pendingPolotnoJson;
    private int _offerSceneIndex = -1;
    /// <summary>
    /// The running fields name the playlist page whose job the overlay belongs to; EndResizeOverlay
    /// and ReleaseResizeSessionLockAfterDetach reset them to null and -1.
    /// </summary>
    private string? _runningPlaylistUuid;
    private int _runningSceneIndex = -1;
    private string? _runningTaskId;
    /// <summary>
    /// Count of open suppressions; while above zero, OnCanvasEdited ignores unforced edits. Each
    /// Begin is matched by a direct or scheduled End.
    /// </summary>
    private int _suppressCanvasEditHide;
    /// <summary>
    /// Run token. Each async run captures it, and any later increment turns that run's remaining UI
    /// updates into no-ops.
    /// </summary>
    private int _runGeneration;
    /// <summary>
    /// Created lazily on first read of RunCommand and reused afterwards.
    /// </summary>
    private ICommand? _runCommand;

    /// <summary>
    /// Set by BindHost; while it is null, clicks only log and Sync returns at once.
    /// </summary>
    private IPlayListCanvasHost? _host;
    /// <summary>
    /// Null when the host does not implement IAiOverlayHost; then overlay calls are skipped and
    /// failures fall back to a toast.
    /// </summary>
    private IAiOverlayHost? _overlayHost;
    /// <summary>
    /// Cancels the current local poll. Overlay cancel and app exit call Cancel on it; each new run
    /// replaces it.
    /// </summary>
    private CancellationTokenSource? _runCts;
    /// <summary>
    /// Input of the last fresh click, kept after the run so the retry button can resubmit it and
    /// RestoreOfferAfterFail can bring the button back.
    /// </summary>
    private string? _cachedJsonForRetry;
    private int _cachedSceneForRetry = -1;
    /// <summary>
    /// Result JSON returned with a download-type failure, used by retry to reapply it without a new
    /// AI run.
    /// </summary>
    private string? _cachedResultJsonForDownloadRetry;
    /// <summary>
    /// Set by ShowFailedOverlay so retry knows which kind of failure the open overlay shows.
    /// </summary>
    private bool _lastFailWasDownload;
    /// <summary>
    /// 0 or 1 guard set by CompareExchange so only one resume from persisted state runs at a time.
    /// </summary>
    private int _resumeInFlight;
    /// <summary>
    /// 0 or 1 guard against a second click while a probe submission is still waiting.
    /// </summary>
    private int _resizeProbeInFlight;

    /// <summary>
    /// Default wiring with the concrete eligibility core and service.
    /// </summary>
    public AiResizeViewModel()
        : this(new AiResizeEligibilityCore(), new AiResizeService())
    {
    }

    /// <summary>
    /// Both dependencies are required; null throws at construction rather than at first use.
    /// </summary>
    public AiResizeViewModel(IAiResizeEligibilityCore eligibility, IAiResizeService service)
    {
        _eligibility = eligibility ?? throw new ArgumentNullException(nameof(eligibility));
        _service = service ?? throw new ArgumentNullException(nameof(service));
    }

    public bool IsButtonVisible
    {
        get => _isButtonVisible;
        private set => SetProperty(ref _isButtonVisible, value);
    }

    /// <summary>切换预览前快照的美化 Json；清空时按钮隐藏。</summary>
    public string? PendingPolotnoJson => _pendingPolotnoJson;

    /// <summary>
    /// -1 when no page is offered.
    /// </summary>
    public int OfferSceneIndex => _offerSceneIndex;

    /// <summary>
    /// The command parameter is ignored; executing it is the same as calling ExecuteFromUi.
    /// </summary>
    public ICommand RunCommand => _runCommand ??= new DelegateCommand<object?>(_ => ExecuteFromUi());

    /// <summary>绑定当前播放列表宿主（由面板 BindData 调用）。</summary>
    public void BindHost(IPlayListCanvasHost host)
    {
        // The overlay host is optional and found by casting the playlist host.
        _host = host ?? throw new ArgumentNullException(nameof(host));
        _overlayHost = host as IAiOverlayHost;
        // 先摘再挂，防止面板重绑多次叠加
        CommonAppConfig.BeforeAppLanguageChanged -= OnBeforeAppLanguageChanged;
        // The handler is a method group on this instance, so the removal above matches an earlier
        // add and rebinding keeps a single subscription.
        CommonAppConfig.BeforeAppLanguageChanged += OnBeforeAppLanguageChanged;
    }

    /// <summary>
    /// 切语言前抑制改稿 Hide：ChangeLanguage 会 BuildPolotnoData/ApplyPagePolotnoJson 污染 Story，
    /// 但不代表用户要作废 M（设计要求切语言不隐藏 M）。
    /// </summary>
    private void OnBeforeAppLanguageChanged(object? sender, LanguageType e)
    {
        // 先于 LanguageHelper.ChangeAppLanguageAndNotify 执行，铺设层同步可见
        BeginSuppressCanvasEditHide();
        // The decrement is posted twice at Background1, so edits raised while the language change
        // is processed are still suppressed.
        ScheduleEndSuppressCanvasEditHide();
        NLogHelper.LogDebug(LogModuleType.Data, $"AiResize 切语言前抑制改稿隐藏 lang={e}");
    }

    /// <summary>
    /// Entry point shared by RunCommand and callers that click the button from code.
    /// </summary>
    public void ExecuteFromUi()
    {
        OnRunClicked();
    }

    /// <summary>
    /// 供 Ioc 断言与面板绑定（方法名与里程碑契约一致）。
    /// </summary>
    public void OnTemplateApplied(
        int sceneIndex,
        int designWidth,
        int designHeight,
        int programWidth,
        int programHeight,
        string? templatePolotnoJson)
    {
        // Applying a template implies the panel is visible again.
        _uiAttached = true;
        // 模板应用会触发一次 Canvas.Edited；先抑制，避免把模板 M 当成用户改稿马上隐藏
        _suppressCanvasEditHide++;
        try
        {
            // Whether to offer depends only on the eligibility core; the scene index is not passed
            // to it.
            bool offer = _eligibility.ShouldOffer(
                designWidth,
                designHeight,
                programWidth,
                programHeight);

            NLogHelper.LogInfo(
                LogModuleType.Data,
                $"AiResize OnTemplateApplied scene={sceneIndex} design={designWidth}x{designHeight} " +
                $"program={programWidth}x{programHeight} offer={offer}");

            // No offer, or no template JSON to resize, clears any earlier offer and hides the
            // button.
            if (!offer || string.IsNullOrWhiteSpace(templatePolotnoJson))
            {
                ClearOffer();
                return;
            }

            _offerSceneIndex = sceneIndex;
            // The playlist uuid may be null when no host is bound; then the session lookup below
            // is skipped and the button is shown.
            _offerPlaylistUuid = _host?.PlayList?.Uuid;
            _pendingPolotnoJson = templatePolotnoJson;

            var uuid = _offerPlaylistUuid;
            AiResizeSessionSnapshot? session = uuid == null
                ? null
                : _service.TryGetSession(uuid, sceneIndex);
            // Hidden only when this page already has a running session. Example: session state
            // Failed or no session gives true; state Running gives false.
            IsButtonVisible = session == null ||
                              session.State != AiResizeSessionState.Running;

            // Makes WPF query command availability again after the offer changed.
            CommandManager.InvalidateRequerySuggested();
        }
        finally
        {
            ScheduleEndSuppressCanvasEditHide();
        }
    }

    /// <summary>页码变化（含顶部批量栏刷新）：清旧 offer，再按当前页同步氛围状态。</summary>
    public void OnPageChanged(int currentSceneIndex)
    {
        var uuid = _host?.PlayList?.Uuid;
        // An offer belongs to one playlist page; moving to another index or another playlist drops
        // it.
        if (IsButtonVisible &&
            (currentSceneIndex != _offerSceneIndex ||
             !string.Equals(uuid, _offerPlaylistUuid, StringComparison.Ordinal)))
        {
            NLogHelper.LogInfo(
                LogModuleType.Data,
                $"AiResize 离开 offer 隐藏 offerPl={_offerPlaylistUuid}/{_offerSceneIndex} " +
                $"current={uuid}/{currentSceneIndex}");
            ClearOffer();
        }

        // 离开运行页：只摘 Resize 盖板，任务继续（切回本页由 Sync 恢复）
        if (!string.IsNullOrEmpty(_runningPlaylistUuid) &&
            (!string.Equals(uuid, _runningPlaylistUuid, StringComparison.Ordinal) ||
             currentSceneIndex != _runningSceneIndex))
        {
            NLogHelper.LogInfo(
                LogModuleType.Data,
                $"AiResize 离开运行上下文摘盖板 running={_runningPlaylistUuid}/{_runningSceneIndex} " +
                $"current={uuid}/{currentSceneIndex}");
            HideOverlayVisualKeepOwner();
        }

        // Not awaited; Sync finds the state of the newly shown page on its own.
        _ = SyncToCurrentPageAsync();
    }

    /// <summary>画布改稿（design EditedEvent）。force=结构改稿（增删/换底图/模板应用后的用户编辑）绕过抑制。</summary>
    public void OnCanvasEdited(bool force = false)
    {
        // Forced edits are structural changes and hide the offer even during suppression.
        if (!force && _suppressCanvasEditHide > 0)
        {
            NLogHelper.LogDebug(LogModuleType.Data, $"AiResize OnCanvasEdited 已抑制 suppress={_suppressCanvasEditHide}");
            return;
        }

        // Nothing to hide; also skips the log line.
        if (!IsButtonVisible)
        {
            return;
        }

        NLogHelper.LogInfo(LogModuleType.Data,
            force ? "AiResize 结构改稿强制隐藏按钮" : "AiResize 改稿隐藏按钮");
        ClearOffer();
    }

    /// <summary>发布后按钮基准消失。</summary>
    public void OnPublished()
    {
        // Publishing clears the offer only when the button is showing.
        if (!IsButtonVisible)
        {
            return;
        }

        NLogHelper.LogInfo(LogModuleType.Data, "AiResize 发布后隐藏按钮");
        ClearOffer();
    }

    /// <summary>点 AI 美化开始提交时按钮基准已被 Polotno 改稿消费，隐藏。</summary>
    public void OnBeautifyStarted()
    {
        // Clears when the button shows or when template JSON is still pending, such as while a run
        // has hidden the button but kept the offer JSON.
        if (!IsButtonVisible && string.IsNullOrWhiteSpace(_pendingPolotnoJson))
        {
            return;
        }

        NLogHelper.LogInfo(LogModuleType.Data,
            $"AiResize 美化提交隐藏按钮 offerPl={_offerPlaylistUuid}/{_offerSceneIndex}");
        ClearOffer();
    }

    /// <summary>
    /// 模板套用/打开时压制 <see cref="OnCanvasEdited"/>（模板应用会改稿触发 EditedEvent）。
    /// </summary>
    public void BeginSuppressCanvasEditHide()
    {
        // Not thread-safe by itself; callers are expected on the UI thread like the other
        // handlers.
        _suppressCanvasEditHide++;
    }

    public void EndSuppressCanvasEditHide()
    {
        // Never goes below zero, so an extra End is harmless.
        if (_suppressCanvasEditHide > 0)
        {
            _suppressCanvasEditHide--;
        }
    }

    /// <summary>把 EndSuppress 排到 Background-1，确保覆盖同帧异步的 Loaded/EditedEvent。</summary>
    public void ScheduleEndSuppressCanvasEditHide()
    {
        // The outer post runs at Background1 and posts the decrement again at the same priority,
        // so it runs after work already queued for that pass and the pass after it.
        UiDispatcherProvider.Post(() =>
            UiDispatcherProvider.Post(EndSuppressCanvasEditHide,
                UiDispatchPriority.Background1),
            UiDispatchPriority.Background1);
    }

    /// <summary>元素被摘除/页签隐藏：清引用，不 cancel（设计文档 §3.5）。</summary>
    public void DetachUi()
    {
        // Marks the panel detached, drops the offer and hides the overlay visual; the cancellation
        // source is left alone so the cloud job continues.
        _uiAttached = false;
        ClearOffer();
        HideOverlayVisualKeepOwner();
        NLogHelper.LogInfo(
            LogModuleType.Data,
            $"AiResize DetachUi（不 cancel）runningLocal={_isRunningLocal} " +
            $"uuid={_runningPlaylistUuid} scene={_runningSceneIndex}");
    }

    /// <summary>软确认：本面板绑定播放列表上有未完成 AI 自适应任务。</summary>
    public bool HasUnfinishedWork =>
        _isRunningLocal ||
        !string.IsNullOrWhiteSpace(_runningPlaylistUuid) ||
        AiResizeService.HasAnyRunningSession();

    /// <summary>关软已确认：取消本地轮询并下发云端 DELETE。</summary>
    public void CancelForAppExit()
    {
        // Nothing running locally or in the service means no cancel requests are sent.
        if (!HasUnfinishedWork)
        {
            return;
        }

        NLogHelper.LogInfo(LogModuleType.Data, "AiResize 关软确认取消");
        // Incremented first so progress callbacks and finally blocks of the local run stop
        // touching UI state.
        Interlocked.Increment(ref _runGeneration);
        // Captured now because EndResizeOverlay at the end clears the running fields.
        string? uuid = _runningPlaylistUuid;
        int scene = _runningSceneIndex;
        // Falls back through session and persisted rows when the task id was never recorded.
        string? taskId = ResolveRunningTaskId(uuid, scene);
        try
        {
            // Any exception from Cancel is ignored so exit is not blocked.
            _runCts?.Cancel();
        }
        catch
        {
        }

        // Sends a cloud cancel for the local run when its page is known; the task is not awaited.
        if (!string.IsNullOrWhiteSpace(uuid) && scene >= 0)
        {
            _ = RequestCancelCloudAsync(uuid, scene, taskId);
        }

        // Cancels every other running session too, skipping the one already cancelled above so it
        // gets a single request.
        foreach (var session in AiResizeService.ListRunningSessions())
        {
            if (!string.Equals(session.PlaylistUuid, uuid, StringComparison.Ordinal) ||
                session.SceneIndex != scene)
            {
                _ = RequestCancelCloudAsync(session.PlaylistUuid, session.SceneIndex, session.TaskId);
            }
        }

        // Releases the list lock and the overlay and clears the running fields.
        EndResizeOverlay();
    }

    /// <summary>面板重建后重连 UI（运行中任务会在下次 Sync/继续轮询时重新浮出盖板）。</summary>
    public void AttachUi()
    {
        // Marks the panel attached again and resyncs; running jobs reappear through Sync.
        _uiAttached = true;
        NLogHelper.LogInfo(LogModuleType.Data, "AiResize AttachUi");
        _ = SyncToCurrentPageAsync();
    }

    /// <summary>
    /// 始终读取 BLL 当前状态刷新盖板（运行中/失败/完成）。
    /// 解决首屏 _host 为空时订阅的 StatusChanged 漏掉 Notified 等终态。
    /// </summary>
    public async Task SyncToCurrentPageAsync()
    {
        // A detached panel or missing host shows nothing.
        if (!_uiAttached || _host == null)
        {
            return;
        }

        PlayListData? playList = _host.PlayList;
        string? uuid = playList?.Uuid;
        if (string.IsNullOrEmpty(uuid) || playList == null)
        {
            return;
        }

        int sceneIndex = _host.CurrentSceneIndex;
        // An index outside the playlist pages is ignored.
        if (sceneIndex < 0 || sceneIndex >= playList.SceneItems.Count)
        {
            return;
        }

        // Persisted rows are looked up by the page's own uuid, which survives restarts, rather
        // than by index.
        string pageUuid = playList.SceneItems[sceneIndex].Uuid.ToString();
        AiResizeSessionSnapshot? session = _service.TryGetSession(uuid, sceneIndex);
        // No in-memory session: checks the persisted running row first, then the unread row.
        if (session == null)
        {
            // 进程重启后内存 Session 已丢：续读表 running，或弹消费表未读红点
            AiResizePersistedRunning? running = _service.TryGetPersistedRunning(uuid, pageUuid);
            if (running != null)
            {
                NLogHelper.LogInfo(LogModuleType.Data,
                    "AiResize Sync：表 Running 续跑 page=" + pageUuid + " taskId=" + running.TaskId);
                // Recorded before resuming so a cancel during resume can find the task id.
                _runningTaskId = running.TaskId;
                await ResumeFromPersistedAsync(uuid, sceneIndex, pageUuid, running.TaskId).ConfigureAwait(true);
                return;
            }

            AiResizePersistedUnread? unread = _service.TryGetPersistedUnread(uuid, pageUuid);
            if (unread != null)
            {
                NLogHelper.LogInfo(LogModuleType.Data,
                    $"AiResize Sync：消费表未读行 page={pageUuid} succeeded={unread.Succeeded}");
                // 表未读 → Init 补 Notified → OnAiResizeNotified 消费提示
                _service.AcknowledgeSession(uuid, sceneIndex, pageUuid);
                return;
            }

            // No session and no persisted row: hide any overlay visual left from another page.
            HideOverlayVisualKeepOwner();
            return;
        }

        NLogHelper.LogInfo(
            LogModuleType.Data,
            $"AiResize Sync scene={sceneIndex} state={session.State} percent={session.Percent} step={session.StepIndex}");

        // A running session takes over the running fields even when another instance started it,
        // so the overlay follows the job.
        if (session.State == AiResizeSessionState.Running)
        {
            IsButtonVisible = false;
            _runningPlaylistUuid = uuid;
            _runningSceneIndex = sceneIndex;
            // In the download phase the timer is anchored to the session start before the
            // downloading overlay appears.
            if (session.Phase == AiResizeUiPhase.Download)
            {
                // A default StartedAtUtc means no start time is known; the anchor is then left as
                // it is.
                if (session.StartedAtUtc != default)
                {
                    _overlayHost?.AiOverlayState.SetElapsedAnchorUtc(session.StartedAtUtc, countFromOpen: true);
                }

                ShowDownloadingOverlay(session.Percent);
            }
            else
            {
                ShowOrResumeRunningOverlay(session);
            }

            return;
        }

        // Notified means the job finished: end the overlay, acknowledge, reload the canvas and
        // drop the offer.
        if (session.State == AiResizeSessionState.Notified)
        {
            EndResizeOverlay();
            _service.AcknowledgeSession(uuid, session.SceneIndex, pageUuid);
            try
            {
                // A failed canvas reload is only logged; the offer is cleared anyway.
                await _host.RefreshCanvasIfCurrentAsync(session.SceneIndex).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                NLogHelper.LogWarn(LogModuleType.Data, "AiResize Sync 刷画布失败: " + ex.Message);
            }

            ClearOffer();
            return;
        }

        // Failure branches run in a fixed order. The wait-previous check also reads the message,
        // so a message containing its token wins over the points, version and permission codes
        // checked after it.
        if (session.State == AiResizeSessionState.Failed)
        {
            // A user cancel ends silently and brings the offer back.
            if (string.Equals(session.ErrorCode, "canceled", StringComparison.Ordinal))
            {
                // 用户已取消：静默，收隐藏盖板，红点+预审
                EndResizeOverlay();
                _service.AcknowledgeSession(uuid, session.SceneIndex, pageUuid);
                RestoreOfferAfterFail(uuid, session.SceneIndex);
                return;
            }

            if (IsLoginRequiredError(session.ErrorCode))
            {
                EndResizeOverlay();
                _service.AcknowledgeSession(uuid, session.SceneIndex, pageUuid);
                RestoreOfferAfterFail(uuid, session.SceneIndex);
                _loginRound.EnsureLoggedInOrPrompt();
                return;
            }

            if (IsWaitPreviousError(session.ErrorCode, session.ErrorMessage))
            {
                EndResizeOverlay();
                _service.AcknowledgeSession(uuid, session.SceneIndex, pageUuid);
                RestoreOfferAfterFail(uuid, session.SceneIndex);
                PromptWaitPreviousAiTask();
                return;
            }

            if (IsPointsInsufficientError(session.ErrorCode))
            {
                EndResizeOverlay();
                _service.AcknowledgeSession(uuid, session.SceneIndex, pageUuid);
                RestoreOfferAfterFail(uuid, session.SceneIndex);
                ResultBox.Instance.ShowResult(
                    ResourceDictionaryManager.GetResource("AiResize_PointsInsufficient"),
                    ResultType.Error,
                    3);
                return;
            }

            if (IsVersionTooLowError(session.ErrorCode))
            {
                EndResizeOverlay();
                _service.AcknowledgeSession(uuid, session.SceneIndex, pageUuid);
                RestoreOfferAfterFail(uuid, session.SceneIndex);
                PromptUpgradeForVersionTooLow();
                return;
            }

            if (IsNoPermissionError(session.ErrorCode))
            {
                EndResizeOverlay();
                _service.AcknowledgeSession(uuid, session.SceneIndex, pageUuid);
                RestoreOfferAfterFail(uuid, session.SceneIndex);
                ResultBox.Instance.ShowResult(
                    ResourceDictionaryManager.GetResource("AiResize_NoPermission"),
                    ResultType.Error,
                    3);
                return;
            }

            // Any other failure shows the failed overlay, or restores the offer when the page is
            // not on screen, then acknowledges the session either way.
            ShowFailedOverlay(MapErrorResource(session.ErrorCode, session.ErrorMessage), uuid, session.SceneIndex,
                IsDownloadFailError(session.ErrorCode));
            _service.AcknowledgeSession(uuid, session.SceneIndex, pageUuid);
        }
    }

    /// <summary>
    /// 进程内 Session 已丢但表仍为 running：启动 Resume 轮询（设计 §3.3）。
    /// </summary>
    private async Task ResumeFromPersistedAsync(
        string uuid,
        int sceneIndex,
        string pageUuid,
        string taskId)
    {
        // The CompareExchange lets one resume through; every early return below must reset the
        // flag, and the finally block resets it for the main path.
        if (_host == null || Interlocked.CompareExchange(ref _resumeInFlight, 1, 0) != 0)
        {
            return;
        }

        PlayListData? playList = _host.PlayList;
        if (playList == null)
        {
            Interlocked.Exchange(ref _resumeInFlight, 0);
            return;
        }

        // If another owner holds the overlay, the resume is abandoned and a later Sync can try
        // again.
        if (_overlayHost != null && !_overlayHost.TryBeginOverlay(AiOverlayOwner.Resize))
        {
            Interlocked.Exchange(ref _resumeInFlight, 0);
            return;
        }

        // Takes the running identity and hides the button before any await.
        _isRunningLocal = true;
        _runningPlaylistUuid = uuid;
        _runningSceneIndex = sceneIndex;
        _runningTaskId = taskId;
        IsButtonVisible = false;

        // New run token; earlier runs now see a mismatch.
        int generation = Interlocked.Increment(ref _runGeneration);
        // The previous source is cancelled and disposed before being replaced.
        _runCts?.Cancel();
        _runCts?.Dispose();
        _runCts = new CancellationTokenSource();
        CancellationToken token = _runCts.Token;

        // 先浮脱盖板再 await，避免仅等下次进度回调导致迟滞
        AiResizeSessionSnapshot shell = new AiResizeSessionSnapshot
        {
            PlaylistUuid = uuid,
            SceneIndex = sceneIndex,
            State = AiResizeSessionState.Running,
            Percent = 10,
            StepIndex = 0,
            StartedAtUtc = DateTime.UtcNow
        };
        ShowOrResumeRunningOverlay(shell);

        try
        {
            var progress = new Progress<AiResizeUiProgress>(p => PostProgressToUi(p, generation));
            // ConfigureAwait(true) keeps the continuation on the UI thread for the overlay work
            // below.
            AiResizeServiceResult result = await _service.ResumeAsync(
                uuid,
                sceneIndex,
                playList,
                pageUuid,
                taskId,
                _host.CanvasWidth,
                _host.CanvasHeight,
                progress,
                token).ConfigureAwait(true);

            // A different generation means the overlay was ended or another run started meanwhile;
            // this result is dropped.
            if (generation != Volatile.Read(ref _runGeneration))
            {
                return;
            }

            if (result.IsSuccess)
            {
                // Detached: nothing is shown or acknowledged, so the session stays for a later
                // Sync.
                if (_uiAttached)
                {
                    EndResizeOverlay();
                    // The canvas reload and acknowledge happen only when the host still shows the
                    // resumed page; otherwise the unread state remains.
                    if (IsTerminalContextVisible(uuid, sceneIndex))
                    {
                        _service.AcknowledgeSession(uuid, sceneIndex, pageUuid);
                        try
                        {
                            await _host.RefreshCanvasIfCurrentAsync(sceneIndex).ConfigureAwait(true);
                        }
                        catch (Exception ex)
                        {
                            NLogHelper.LogWarn(LogModuleType.Data, "AiResize Resume 刷画布失败: " + ex.Message);
                        }

                        ClearOffer();
                    }
                    else
                    {
                        NLogHelper.LogInfo(
                            LogModuleType.Data,
                            $"AiResize Resume 成功但用户已离开运行页，保留未读通知 pl={uuid} scene={sceneIndex}");
                    }
                }
            }
            else
            {
                if (_uiAttached)
                {
                    // Both codes end the overlay and acknowledge; only a user cancel restores the
                    // offer.
                    if (string.Equals(result.ErrorCode, "canceled", StringComparison.Ordinal) ||
                        string.Equals(result.ErrorCode, "already_running", StringComparison.Ordinal))
                    {
                        EndResizeOverlay();
                        _service.AcknowledgeSession(uuid, sceneIndex, pageUuid);
                        if (string.Equals(result.ErrorCode, "canceled", StringComparison.Ordinal))
                        {
                            RestoreOfferAfterFail(uuid, sceneIndex);
                        }

                        return;
                    }

                    // Unlike a fresh run, a login failure here does not restore the offer.
                    if (IsLoginRequiredError(result.ErrorCode))
                    {
                        EndResizeOverlay();
                        _service.AcknowledgeSession(uuid, sceneIndex, pageUuid);
                        _loginRound.EnsureLoggedInOrPrompt();
                        return;
                    }

                    if (IsWaitPreviousError(result.ErrorCode, result.ErrorMessage))
                    {
                        EndResizeOverlay();
                        _service.AcknowledgeSession(uuid, sceneIndex, pageUuid);
                        PromptWaitPreviousAiTask();
                        return;
                    }

                    if (IsPointsInsufficientError(result.ErrorCode))
                    {
                        NLogHelper.LogInfo(LogModuleType.Data,
                            "AiResize Resume 60008 → 积分不足 Toast code=" + result.ErrorCode);
                        EndResizeOverlay();
                        _service.AcknowledgeSession(uuid, sceneIndex, pageUuid);
                        RestoreOfferAfterFail(uuid, sceneIndex);
                        ResultBox.Instance.ShowResult(
                            ResourceDictionaryManager.GetResource("AiResize_PointsInsufficient"),
                            ResultType.Error,
                            3);
                        return;
                    }

                    if (IsVersionTooLowError(result.ErrorCode))
                    {
                        NLogHelper.LogInfo(LogModuleType.Data,
                            "AiResize Resume 60009 → 升级窗 code=" + result.ErrorCode);
                        EndResizeOverlay();
                        _service.AcknowledgeSession(uuid, sceneIndex, pageUuid);
                        RestoreOfferAfterFail(uuid, sceneIndex);
                        PromptUpgradeForVersionTooLow();
                        return;
                    }

                    if (IsNoPermissionError(result.ErrorCode))
                    {
                        EndResizeOverlay();
                        _service.AcknowledgeSession(uuid, sceneIndex, pageUuid);
                        RestoreOfferAfterFail(uuid, sceneIndex);
                        ResultBox.Instance.ShowResult(
                            ResourceDictionaryManager.GetResource("AiResize_NoPermission"),
                            ResultType.Error,
                            3);
                        return;
                    }

                    // Keeps any returned result JSON so a download-type failure can be retried
                    // without a new AI run.
                    CacheDownloadRetryJson(result);
                    ShowFailedOverlay(MapErrorResource(result.ErrorCode, result.ErrorMessage), uuid, sceneIndex,
                        IsDownloadFailError(result.ErrorCode));
                    // Acknowledged only when the page is on screen so the failure stays unread
                    // otherwise.
                    if (IsTerminalContextVisible(uuid, sceneIndex))
                    {
                        _service.AcknowledgeSession(uuid, sceneIndex, pageUuid);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // Any exception, cancellation included, lands here. After an overlay cancel the
            // generation has moved, so nothing more is shown.
            NLogHelper.LogError(LogModuleType.Data, "AiResize Resume 异常", ex);
            if (_uiAttached && generation == Volatile.Read(ref _runGeneration))
            {
                ShowFailedOverlay(ResourceDictionaryManager.GetResource("AiResize_Failed"), uuid, sceneIndex, false);
                if (IsTerminalContextVisible(uuid, sceneIndex))
                {
                    _service.AcknowledgeSession(uuid, sceneIndex, pageUuid);
                }
            }
        }
        finally
        {
            // Only the current run clears the running flag; a detached panel also releases the
            // list lock here because no overlay button will.
            if (generation == Volatile.Read(ref _runGeneration))
            {
                _isRunningLocal = false;
                if (!_uiAttached)
                {
                    ReleaseResizeSessionLockAfterDetach(uuid);
                }
            }

            // Reset on every path so the next Sync can resume.
            Interlocked.Exchange(ref _resumeInFlight, 0);
            CommandManager.InvalidateRequerySuggested();
        }
    }

    /// <summary>
    /// Drops the offer only; running state and retry caches are untouched.
    /// </summary>
    private void ClearOffer()
    {
        _offerSceneIndex = -1;
        _offerPlaylistUuid = null;
        _pendingPolotnoJson = null;
        IsButtonVisible = false;
        CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>
    /// async void because it is called from the command; the awaited work sits inside try blocks
    /// that catch exceptions.
    /// </summary>
    private async void OnRunClicked()
    {
        if (_host == null)
        {
            NLogHelper.LogWarn(LogModuleType.Data, "AiResize 点击但未 BindHost");
            return;
        }

        // All inputs are read before any await so a page switch during the run does not change
        // what was submitted.
        PlayListData? playList = _host.PlayList;
        string? json = _pendingPolotnoJson;
        int sceneIndex = _offerSceneIndex;
        int canvasW = _host.CanvasWidth;
        int canvasH = _host.CanvasHeight;
        string uuid = playList?.Uuid ?? string.Empty;

        // Example: a canvas width of 0 or an offer index of -1 shows the generic failure toast and
        // submits nothing.
        if (playList == null || string.IsNullOrWhiteSpace(json) || sceneIndex < 0 || canvasW <= 0 || canvasH <= 0)
        {
            ResultBox.Instance.ShowResult(
                ResourceDictionaryManager.GetResource("AiResize_Failed"),
                ResultType.Error,
                3);
            return;
        }

        // 没登录不调 run-history（提交前登录轮）
        if (!_loginRound.EnsureLoggedInOrPrompt())
        {
            return;
        }

        // Looked up only for the log line.
        AiResizeSessionSnapshot? sameSession = _service.TryGetSession(uuid, sceneIndex);
        NLogHelper.LogInfo(
            LogModuleType.Data,
            $"AiResize 点击提交 pl={uuid} scene={sceneIndex} " +
            $"session={sameSession?.State.ToString() ?? "null"} runningLocal={_isRunningLocal}");

        // 上一单仍在跑检测期间：不自锁、不清 offer，探测失败恢复预审红点
        if (_isRunningLocal)
        {
            if (Interlocked.CompareExchange(ref _resizeProbeInFlight, 1, 0) != 0)
            {
                NLogHelper.LogInfo(LogModuleType.Data,
                    $"AiResize 探测进行中，忽略重复点击 pl={uuid} scene={sceneIndex}");
                return;
            }

            // The button is hidden during the probe and shown again only if the probe did not take
            // over and the same page is still on screen.
            bool offerWasVisible = IsButtonVisible;
            IsButtonVisible = false;
            try
            {
                bool tookOver = await ProbeWhileResizeAlreadyRunningAsync(
                    playList,
                    json,
                    sceneIndex,
                    canvasW,
                    canvasH,
                    uuid).ConfigureAwait(true);
                if (!tookOver && offerWasVisible && IsProbePageCurrent(uuid, sceneIndex))
                {
                    IsButtonVisible = true;
                }
            }
            finally
            {
                Interlocked.Exchange(ref _resizeProbeInFlight, 0);
            }

            return;
        }

        // Fresh run: take the running identity and cache the input for retry before any await.
        _isRunningLocal = true;
        _runningPlaylistUuid = uuid;
        _runningSceneIndex = sceneIndex;
        _cachedJsonForRetry = json;
        _cachedSceneForRetry = sceneIndex;
        _runningTaskId = null;
        CommandManager.InvalidateRequerySuggested();

        // New run token; callbacks of older runs now back off.
        int generation = Interlocked.Increment(ref _runGeneration);
        IsButtonVisible = false;
        // The old source is only disposed here because no local run is active on this path.
        _runCts?.Dispose();
        _runCts = new CancellationTokenSource();
        var runCancellation = _runCts.Token;

        string pageUuid = playList.SceneItems[sceneIndex].Uuid.ToString();
        // The overlay appears before submitting, at step 0.
        ShowRunningOverlayFresh();

        try
        {
            var progress = new Progress<AiResizeUiProgress>(p => PostProgressToUi(p, generation));
            AiResizeServiceResult result = await _service.RunAsync(
                uuid,
                sceneIndex,
                playList,
                json,
                canvasW,
                canvasH,
                progress,
                runCancellation).ConfigureAwait(true);

            // The overlay was ended or replaced while waiting; the result is ignored.
            if (generation != Volatile.Read(ref _runGeneration))
            {
                return;
            }

            await ApplyRunResultAsync(result, uuid, sceneIndex, pageUuid).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            // Runs only when no EndResizeOverlay or new run happened since this run began; overlay
            // cancel bumps the generation first, so it does not reach this block.
            if (_uiAttached && generation == Volatile.Read(ref _runGeneration))
            {
                EndResizeOverlay();
                _service.AcknowledgeSession(uuid, sceneIndex, pageUuid);
                RestoreOfferAfterFail(uuid, sceneIndex);
            }
        }
        catch (Exception ex)
        {
            NLogHelper.LogError(LogModuleType.Data, "AiResize 点击异常", ex);
            if (_uiAttached && generation == Volatile.Read(ref _runGeneration))
            {
                // Unexpected exceptions show the generic failed overlay, which restores the offer
                // even when the page is not on screen.
                ShowFailedOverlay(ResourceDictionaryManager.GetResource("AiResize_Failed"), uuid, sceneIndex, false);
                if (IsTerminalContextVisible(uuid, sceneIndex))
                {
                    _service.AcknowledgeSession(uuid, sceneIndex, pageUuid);
                }
            }
        }
        finally
        {
            // An older generation leaves the flags alone because a newer run now owns them.
            if (generation == Volatile.Read(ref _runGeneration))
            {
                _isRunningLocal = false;
                if (!_uiAttached)
                {
                    // 面板已摘：未跑完 finally 里没有 Retry 去清锁，必须自己撤
                    ReleaseResizeSessionLockAfterDetach(uuid);
                }

                CommandManager.InvalidateRequerySuggested();
            }
        }
    }

    /// <summary>探测当前页可见性（含面板摘除后视为不可见）。</summary>
    private bool IsProbePageCurrent(string uuid, int sceneIndex)
    {
        return _uiAttached &&
               _host != null &&
               string.Equals(_host.PlayList?.Uuid, uuid, StringComparison.Ordinal) &&
               _host.CurrentSceneIndex == sceneIndex;
    }

    /// <summary>
    /// 上一单仍在跑时：先提交探测（不自本 VM 锁）。
    /// </summary>
    private async Task<bool> ProbeWhileResizeAlreadyRunningAsync(
        PlayListData playList,
        string json,
        int sceneIndex,
        int canvasW,
        int canvasH,
        string uuid)
    {
        NLogHelper.LogInfo(
            LogModuleType.Data,
            $"AiResize 上一单仍在跑，提交前不铺盖板 pl={uuid} scene={sceneIndex}");

        // The probe gets its own source, which becomes _runCts only if it takes over.
        var probeCts = new CancellationTokenSource();
        string pageUuid = playList.SceneItems[sceneIndex].Uuid.ToString();
        // Read without incrementing, so the running job's callbacks stay valid until takeover.
        int generation = Volatile.Read(ref _runGeneration);
        var tookOver = false;

        // Progress<T> posts reports to the context captured here, the UI thread, so these fields
        // are changed there.
        var progress = new Progress<AiResizeUiProgress>(p =>
        {
            if (!tookOver)
            {
                // Reports with the message "submit" do not count as a new job; any other report
                // means the service accepted this submission.
                if (string.Equals(p.Message, "submit", StringComparison.Ordinal))
                {
                    return;
                }

                // 真新单：现在进度条才铺开
                tookOver = true;
                // Takeover starts a new generation, which stops the previous run's UI updates and
                // finally block; the local generation is replaced so later checks use the new
                // value.
                generation = Interlocked.Increment(ref _runGeneration);
                _isRunningLocal = true;
                _runningPlaylistUuid = uuid;
                _runningSceneIndex = sceneIndex;
                _cachedJsonForRetry = json;
                _cachedSceneForRetry = sceneIndex;
                _runningTaskId = null;
                IsButtonVisible = false;
                // The previous source is replaced without being disposed.
                _runCts = probeCts;
                ShowRunningOverlayFresh();
                CommandManager.InvalidateRequerySuggested();
            }

            PostProgressToUi(p, generation);
        });

        try
        {
            AiResizeServiceResult result = await _service.RunAsync(
                uuid,
                sceneIndex,
                playList,
                json,
                canvasW,
                canvasH,
                progress,
                probeCts.Token).ConfigureAwait(true);

            // No takeover means the service rejected or ended the submission before any progress;
            // only a message is shown and no overlay.
            if (!tookOver)
            {
                PresentProbeRejection(result, uuid, sceneIndex, pageUuid);
                probeCts.Dispose();
                return false;
            }

            // The overlay was ended or replaced after takeover; the result is dropped.
            if (generation != Volatile.Read(ref _runGeneration))
            {
                return tookOver;
            }

            await ApplyRunResultAsync(result, uuid, sceneIndex, pageUuid).ConfigureAwait(true);
            return tookOver;
        }
        catch (OperationCanceledException)
        {
            // Before takeover nothing was shown, so a cancellation needs no cleanup.
            if (tookOver && _uiAttached && generation == Volatile.Read(ref _runGeneration))
            {
                EndResizeOverlay();
                _service.AcknowledgeSession(uuid, sceneIndex, pageUuid);
                RestoreOfferAfterFail(uuid, sceneIndex);
            }

            return tookOver;
        }
        catch (Exception ex)
        {
            NLogHelper.LogError(LogModuleType.Data, "AiResize 点击异常", ex);
            if (tookOver && _uiAttached && generation == Volatile.Read(ref _runGeneration))
            {
                ShowFailedOverlay(ResourceDictionaryManager.GetResource("AiResize_Failed"), uuid, sceneIndex, false);
                if (IsTerminalContextVisible(uuid, sceneIndex))
                {
                    _service.AcknowledgeSession(uuid, sceneIndex, pageUuid);
                }
            }

            return tookOver;
        }
        finally
        {
            // Only a probe that took over owns the running flags.
            if (tookOver && generation == Volatile.Read(ref _runGeneration))
            {
                _isRunningLocal = false;
                if (!_uiAttached)
                {
                    ReleaseResizeSessionLockAfterDetach(uuid);
                }

                CommandManager.InvalidateRequerySuggested();
            }
        }
    }

    /// <summary>
    /// Reports a probe that never started a job. already_running returns before acknowledging;
    /// every other code acknowledges first, then shows a dialog or toast, and canceled stays
    /// silent.
    /// </summary>
    private void PresentProbeRejection(
        AiResizeServiceResult result,
        string uuid,
        int sceneIndex,
        string pageUuid)
    {
        if (string.Equals(result.ErrorCode, "already_running", StringComparison.Ordinal))
        {
            NLogHelper.LogInfo(
                LogModuleType.Data,
                $"AiResize already_running 忽略，不弹「自适应进行中」 pl={uuid} scene={sceneIndex}");
            return;
        }

        _service.AcknowledgeSession(uuid, sceneIndex, pageUuid);

        if (IsWaitPreviousError(result.ErrorCode, result.ErrorMessage))
        {
            NLogHelper.LogInfo(
                LogModuleType.Data,
                $"AiResize 60012 → WaitPrevious 弹窗（不铺盖板） code={result.ErrorCode} msg={result.ErrorMessage}");
            PromptWaitPreviousAiTask();
            return;
        }

        if (IsLoginRequiredError(result.ErrorCode))
        {
            _loginRound.EnsureLoggedInOrPrompt();
            return;
        }

        if (IsPointsInsufficientError(result.ErrorCode))
        {
            ResultBox.Instance.ShowResult(
                ResourceDictionaryManager.GetResource("AiResize_PointsInsufficient"),
                ResultType.Error,
                3);
            return;
        }

        if (IsVersionTooLowError(result.ErrorCode))
        {
            PromptUpgradeForVersionTooLow();
            return;
        }

        if (IsNoPermissionError(result.ErrorCode))
        {
            ResultBox.Instance.ShowResult(
                ResourceDictionaryManager.GetResource("AiResize_NoPermission"),
                ResultType.Error,
                3);
            return;
        }

        if (string.Equals(result.ErrorCode, "canceled", StringComparison.Ordinal))
        {
            return;
        }

        // Any other code shows the mapped failure text as a toast; no failed overlay is used for
        // probes.
        ResultBox.Instance.ShowResult(
            MapErrorResource(result.ErrorCode, result.ErrorMessage),
            ResultType.Error,
            3);
    }

    /// <summary>
    /// Shared result handling for fresh clicks and probes that took over, called only when the
    /// run's generation is still current.
    /// </summary>
    private async Task ApplyRunResultAsync(
        AiResizeServiceResult result,
        string uuid,
        int sceneIndex,
        string pageUuid)
    {
        if (result.IsSuccess)
        {
            NLogHelper.LogInfo(LogModuleType.Data, $"AiResize 成功 scene={sceneIndex}");
            // Detached: the session stays unacknowledged so Sync presents it later.
            if (_uiAttached)
            {
                EndResizeOverlay();
                // The success is applied to the screen only when the host still shows the page
                // that ran; otherwise the unread notice is kept.
                if (IsTerminalContextVisible(uuid, sceneIndex))
                {
                    _service.AcknowledgeSession(uuid, sceneIndex, pageUuid);
                    try
                    {
                        // _host cannot be null here because the visibility check returned true.
                        await _host!.RefreshCanvasIfCurrentAsync(sceneIndex).ConfigureAwait(true);
                    }
                    catch (Exception ex)
                    {
                        NLogHelper.LogWarn(LogModuleType.Data, "AiResize 刷画布失败: " + ex.Message);
                    }

                    ClearOffer();
                }
                else
                {
                    NLogHelper.LogInfo(
                        LogModuleType.Data,
                        $"AiResize 成功但用户已离开运行页，保留未读通知 pl={uuid} scene={sceneIndex}");
                }
            }

            return;
        }

        NLogHelper.LogWarn(
            LogModuleType.Data,
            $"AiResize 失败 code={result.ErrorCode} msg={result.ErrorMessage}");

        // Detached: the failure stays in the service for the next Sync.
        if (!_uiAttached)
        {
            return;
        }

        if (string.Equals(result.ErrorCode, "canceled", StringComparison.Ordinal))
        {
            // 用户点取消：静默，不弹报错 Toast，恢复预审红点可再点
            EndResizeOverlay();
            _service.AcknowledgeSession(uuid, sceneIndex, pageUuid);
            RestoreOfferAfterFail(uuid, sceneIndex);
            return;
        }

        // Each recognized error ends the overlay, acknowledges and restores the offer before its
        // prompt.
        if (IsLoginRequiredError(result.ErrorCode))
        {
            EndResizeOverlay();
            _service.AcknowledgeSession(uuid, sceneIndex, pageUuid);
            RestoreOfferAfterFail(uuid, sceneIndex);
            _loginRound.EnsureLoggedInOrPrompt();
        }
        else if (IsWaitPreviousError(result.ErrorCode, result.ErrorMessage))
        {
            NLogHelper.LogInfo(
                LogModuleType.Data,
                $"AiResize 60012 → WaitPrevious 弹窗 code={result.ErrorCode} msg={result.ErrorMessage}");
            EndResizeOverlay();
            _service.AcknowledgeSession(uuid, sceneIndex, pageUuid);
            RestoreOfferAfterFail(uuid, sceneIndex);
            PromptWaitPreviousAiTask();
        }
        else if (IsPointsInsufficientError(result.ErrorCode))
        {
            NLogHelper.LogInfo(
                LogModuleType.Data,
                $"AiResize 60008 → 积分不足 Toast code={result.ErrorCode} msg={result.ErrorMessage}");
            EndResizeOverlay();
            _service.AcknowledgeSession(uuid, sceneIndex, pageUuid);
            RestoreOfferAfterFail(uuid, sceneIndex);
            ResultBox.Instance.ShowResult(
                ResourceDictionaryManager.GetResource("AiResize_PointsInsufficient"),
                ResultType.Error,
                3);
        }
        else if (IsVersionTooLowError(result.ErrorCode))
        {
            NLogHelper.LogInfo(
                LogModuleType.Data,
                $"AiResize 60009 → 升级窗 code={result.ErrorCode}");
            EndResizeOverlay();
            _service.AcknowledgeSession(uuid, sceneIndex, pageUuid);
            RestoreOfferAfterFail(uuid, sceneIndex);
            PromptUpgradeForVersionTooLow();
        }
        else if (IsNoPermissionError(result.ErrorCode))
        {
            NLogHelper.LogInfo(
                LogModuleType.Data,
                $"AiResize 1001005 → 无权限 Toast code={result.ErrorCode}");
            EndResizeOverlay();
            _service.AcknowledgeSession(uuid, sceneIndex, pageUuid);
            RestoreOfferAfterFail(uuid, sceneIndex);
            ResultBox.Instance.ShowResult(
                ResourceDictionaryManager.GetResource("AiResize_NoPermission"),
                ResultType.Error,
                3);
        }
        else
        {
            // Unrecognized errors keep any result JSON for download retry and show the failed
            // overlay.
            CacheDownloadRetryJson(result);
            ShowFailedOverlay(MapErrorResource(result.ErrorCode, result.ErrorMessage), uuid, sceneIndex,
                IsDownloadFailError(result.ErrorCode));
            if (IsTerminalContextVisible(uuid, sceneIndex))
            {
                _service.AcknowledgeSession(uuid, sceneIndex, pageUuid);
            }
        }
    }

    /// <summary>
    /// Takes the overlay for a new run. If the first take fails, a stale Beautify owner is
    /// reclaimed and the take is tried once more; if that also fails, the run goes on without an
    /// overlay.
    /// </summary>
    private void ShowRunningOverlayFresh()
    {
        if (_overlayHost == null)
        {
            return;
        }

        if (!_overlayHost.TryBeginOverlay(AiOverlayOwner.Resize))
        {
            // 上一单 Resize 还不能接管（可能是 Beautify 脏盖板）才回收；有活任务绝不抢
            ReclaimOverlayIfStale();
            if (!_overlayHost.TryBeginOverlay(AiOverlayOwner.Resize))
            {
                NLogHelper.LogInfo(
                    LogModuleType.Data,
                    "AiResize Overlay 占用失败（有活任务在跑），仍继续提交");
                return;
            }

            NLogHelper.LogInfo(
                LogModuleType.Data,
                "AiResize 接管脏盖板成功（槽空闲，前占用者无活任务），正常铺盖板提交");
        }

        SeedResizeOverlayChrome();

        AiCommonOverlayViewModel ov = _overlayHost.AiOverlayState;
        // Steps are reset and the timer anchored at local now with countFromOpen false, since
        // there is no cloud start time yet.
        ov.ResetStepsPending();
        ov.SetElapsedAnchorUtc(DateTime.UtcNow, false);
        ov.Mode = AiOverlayMode.Running;
        // Shows step 0 with the "submit" message right away.
        ApplyProgressToOverlay(new AiResizeUiProgress(0, 0, "submit", AiResizeUiPhase.Cloud));
        _overlayHost.SetOverlayBusy(true);
        // Reads _runningPlaylistUuid, so callers set the running fields before calling this.
        AiBeautifyListLockHelper.SetSessionLock(_runningPlaylistUuid, true);
        _overlayHost.RequestOverlayMount();
    }

    /// <summary>
    /// Frees the overlay only when Beautify owns it and the shared task slot is not held, so a live
    /// task is never taken over.
    /// </summary>
    private void ReclaimOverlayIfStale()
    {
        if (_overlayHost == null)
        {
            return;
        }

        // 只有占用者是 Beautify 且槽真的没任务，才做（会自洽结束）
        if (_overlayHost.OverlayOwner != AiOverlayOwner.Beautify ||
            Brireria.Core.AiCommon.Slot.AiCommonTaskSlot.Instance.IsHeld)
        {
            return;
        }

        NLogHelper.LogInfo(
            LogModuleType.Data,
            $"AiResize 检测到脏盖板占用 owner={_overlayHost.OverlayOwner} slotFree=true，尝试接管");
        _overlayHost.EndOverlay(AiOverlayOwner.Beautify);
        // Also clears the stale list locks left by that owner.
        AiBeautifyListLockHelper.ClearAllStaleSessionLocks();
    }

    /// <summary>
    /// Shows a running overlay for an existing session; does nothing if the overlay cannot be
    /// taken.
    /// </summary>
    private void ShowOrResumeRunningOverlay(AiResizeSessionSnapshot session)
    {
        if (_overlayHost == null)
        {
            return;
        }

        if (!_overlayHost.TryBeginOverlay(AiOverlayOwner.Resize))
        {
            return;
        }

        SeedResizeOverlayChrome();

        AiCommonOverlayViewModel ov = _overlayHost.AiOverlayState;
        ov.ResetStepsPending();
        // 续跑/回页：从云上 startedAt 恢复计时（cloud.task）；创建为本地 now
        if (session.StartedAtUtc != default)
        {
            ov.SetElapsedAnchorUtc(session.StartedAtUtc, countFromOpen: true);
        }
        else
        {
            ov.SetElapsedAnchorUtc(DateTime.UtcNow, countFromOpen: false);
        }

        ov.Mode = AiOverlayMode.Running;
        // The session's percent, step and phase are applied with no message.
        ApplyProgressToOverlay(new AiResizeUiProgress(
            session.Percent,
            session.StepIndex,
            null,
            session.Phase));
        _overlayHost.SetOverlayBusy(true);
        AiBeautifyListLockHelper.SetSessionLock(_runningPlaylistUuid, true);
        _overlayHost.RequestOverlayMount();
    }

    /// <summary>
    /// Fills step labels, cancel text and the three buttons on the shared overlay state. New
    /// commands replace earlier ones on each call, so the buttons always call this instance.
    /// </summary>
    private void SeedResizeOverlayChrome()
    {
        if (_overlayHost == null)
        {
            return;
        }

        AiCommonOverlayViewModel ov = _overlayHost.AiOverlayState;
        ov.EnsureResizeStepsSeeded(
            ResourceDictionaryManager.GetResource("AiResize_Step_1"),
            ResourceDictionaryManager.GetResource("AiResize_Step_2"),
            ResourceDictionaryManager.GetResource("AiResize_Step_3"),
            ResourceDictionaryManager.GetResource("AiResize_Step_4"));
        ov.CancelText = ResourceDictionaryManager.GetResource("AiResize_Cancel");
        ov.CancelCommand = new DelegateCommand<object?>(_ => OnCancelFromOverlay());
        ov.RetryPrimaryCommand = new DelegateCommand<object?>(_ => OnRetryFromOverlay());
        ov.RetrySecondaryCommand = new DelegateCommand<object?>(_ => OnCloseFailedOverlay());
    }

    /// <summary>
    /// Drops reports for a detached panel or a stale generation, then applies the report on the UI
    /// thread.
    /// </summary>
    private void PostProgressToUi(AiResizeUiProgress progress, int generation)
    {
        if (!_uiAttached || generation != Volatile.Read(ref _runGeneration))
        {
            return;
        }

        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher == null)
        {
            return;
        }

        void Apply()
        {
            // Checked again inside Apply because the generation can change while the call waits in
            // the dispatcher queue.
            if (!_uiAttached || generation != Volatile.Read(ref _runGeneration))
            {
                return;
            }

            ApplyProgressToOverlay(progress);
        }

        if (dispatcher.CheckAccess())
        {
            Apply();
        }
        else if (progress.Phase == AiResizeUiPhase.Download)
        {
            // 下载：关窗体等我们，Invoke
            dispatcher.Invoke(Apply);
        }
        else
        {
            // Cloud：fire-and-forget，丢帧但绝不撞 Loaded 挂起 STA
            dispatcher.BeginInvoke(new Action(Apply));
        }
    }

    /// <summary>
    /// Applies a report only while the Resize owner holds the overlay.
    /// </summary>
    private void ApplyProgressToOverlay(AiResizeUiProgress progress)
    {
        if (_overlayHost == null ||
            _overlayHost.OverlayOwner != AiOverlayOwner.Resize)
        {
            return;
        }

        // The host moved to another page: the overlay is hidden once and later reports are
        // skipped.
        if (!IsRunningOverlayContextVisible())
        {
            // 离开运行页：仅视觉摘除（不 ResetStepsPending，下次续跑不串步）
            if (_overlayHost.AiOverlayState.Mode != AiOverlayMode.Hidden)
            {
                HideOverlayVisualKeepOwner();
            }

            return;
        }

        // Fills the task id from the session as soon as it is known, so a cancel can name it.
        if (string.IsNullOrWhiteSpace(_runningTaskId) &&
            !string.IsNullOrWhiteSpace(_runningPlaylistUuid) &&
            _runningSceneIndex >= 0)
        {
            _runningTaskId = _service.TryGetSession(_runningPlaylistUuid!, _runningSceneIndex)?.TaskId;
        }

        // Download reports switch the overlay to its download view with the percent.
        if (progress.Phase == AiResizeUiPhase.Download)
        {
            ShowDownloadingOverlay(progress.Percent);
            return;
        }

        AiCommonOverlayViewModel ov = _overlayHost.AiOverlayState;
        // Step changes are applied only in Running mode; download or failed views ignore cloud
        // step reports.
        if (ov.Mode != AiOverlayMode.Running)
        {
            return;
        }

        // 单向步进：从不回退；向上跳（1→4）显示中间步
        int incomingIndex = Math.Clamp(progress.StepIndex, 0, 3);
        int uiIndex = ov.ApplyUiStepIndex(incomingIndex);
        ov.Title = ov.Steps[uiIndex].Label;
        ov.SubtitleStream =
            ResourceDictionaryManager.GetResource($"AiResize_Subtitle_{uiIndex + 1}");
        NLogHelper.LogDebug(LogModuleType.Data,
            $"AiResize 进度 UI stepIn={incomingIndex} shown={uiIndex}");
    }

    /// <summary>
    /// Download view for the running page only; pages that are not on screen are skipped with a
    /// debug log.
    /// </summary>
    private void ShowDownloadingOverlay(int percent)
    {
        if (_overlayHost == null)
        {
            return;
        }

        if (!IsRunningOverlayContextVisible())
        {
            NLogHelper.LogDebug(
                LogModuleType.Data,
                $"AiResize 下载盖板跳过（非当前节目页）running={_runningPlaylistUuid}/{_runningSceneIndex} " +
                $"current={_host?.PlayList?.Uuid}/{_host?.CurrentSceneIndex}");
            return;
        }

        if (!_overlayHost.TryBeginOverlay(AiOverlayOwner.Resize))
        {
            return;
        }

        SeedResizeOverlayChrome();

        AiCommonOverlayViewModel ov = _overlayHost.AiOverlayState;
        ov.DownloadTitle = ResourceDictionaryManager.GetResource("AiResize_Overlay_Downloading");
        // Example: 120 shows as 100 and -5 as 0.
        ov.DownloadPercent = Math.Clamp(percent, 0, 100);
        ov.CancelText = ResourceDictionaryManager.GetResource("AiResize_Cancel");
        ov.Mode = AiOverlayMode.Downloading;
        _overlayHost.SetOverlayBusy(true);
        AiBeautifyListLockHelper.SetSessionLock(_runningPlaylistUuid, true);
        _overlayHost.RequestOverlayMount();
        NLogHelper.LogDebug(LogModuleType.Data, $"AiResize 下载盖板 percent={ov.DownloadPercent}");
    }

    /// <summary>
    /// Shows the failure for the given page, not the running fields. Off-page: ends the overlay and
    /// restores the offer. No overlay host: toast plus offer. Overlay taken by another owner: toast
    /// only.
    /// </summary>
    private void ShowFailedOverlay(string message, string? uuid, int sceneIndex, bool isDownloadFail)
    {
        if (!IsTerminalContextVisible(uuid, sceneIndex))
        {
            NLogHelper.LogInfo(
                LogModuleType.Data,
                $"AiResize 失败盖板跳过：宿主不在发起页 pl={uuid} scene={sceneIndex}（保留未读红点）");
            EndResizeOverlay();
            RestoreOfferAfterFail(uuid, sceneIndex);
            return;
        }

        if (_overlayHost == null)
        {
            ResultBox.Instance.ShowResult(message, ResultType.Error, 3);
            RestoreOfferAfterFail(uuid, sceneIndex);
            return;
        }

        if (!_overlayHost.TryBeginOverlay(AiOverlayOwner.Resize))
        {
            ResultBox.Instance.ShowResult(message, ResultType.Error, 3);
            return;
        }

        SeedResizeOverlayChrome();

        AiCommonOverlayViewModel ov = _overlayHost.AiOverlayState;
        // 记住本盖板是否「下载失败」，解决占位文案靠字符串猜后备随语言重译丢态的问题
        _lastFailWasDownload = isDownloadFail;
        // Download failures and other failures get different messages and modes; the message
        // argument is not shown in the overlay.
        if (isDownloadFail)
        {
            ov.Failed.Message = ResourceDictionaryManager.GetResource("AiResize_Overlay_FailDownload");
            ov.Failed.PrimaryText = ResourceDictionaryManager.GetResource("AiResize_Overlay_Retry");
            ov.Failed.SecondaryText = string.Empty;
            ov.Mode = AiOverlayMode.FailedDownload;
        }
        else
        {
            ov.Failed.Message = ResourceDictionaryManager.GetResource("AiResize_Overlay_Fail");
            ov.Failed.PrimaryText = ResourceDictionaryManager.GetResource("AiResize_Overlay_Retry");
            ov.Failed.SecondaryText = string.Empty;
            ov.Mode = AiOverlayMode.FailedBeautify;
        }
        // The list lock stays on while the failed overlay is open; retry and close end it through
        // EndResizeOverlay.
        _overlayHost.SetOverlayBusy(true);
        AiBeautifyListLockHelper.SetSessionLock(uuid, true);
        _overlayHost.RequestOverlayMount();
        // The offer comes back under the failed overlay so the button is usable once it closes.
        RestoreOfferAfterFail(uuid, sceneIndex);
    }

    /// <summary>
    /// Asks for confirmation; on confirm it cancels the local poll, ends the overlay, acknowledges,
    /// restores the offer and asks the cloud to cancel.
    /// </summary>
    private void OnCancelFromOverlay()
    {
        NLogHelper.LogInfo(LogModuleType.Data, "AiResize Overlay 取消点击 → 确认框");
        string confirmTitle = ResourceDictionaryManager.GetResource("AiResize_ExitUnfinished");
        Brireria.UI.Common.Component.Windows.WindowManagement.ShowDialogWindow(
            Brireria.UI.Common.Enum.DialogType.Confirmation,
            System.Windows.Visibility.Visible,
            confirmTitle,
            "",
            () =>
            {
                NLogHelper.LogInfo(LogModuleType.Data, "AiResize Overlay 取消已确认");
                // Falls back to the host's current page when no running identity is set, for
                // example after the run already ended.
                string? playlistUuid = _runningPlaylistUuid ?? _host?.PlayList?.Uuid;
                int sceneIndex = _runningSceneIndex >= 0 ? _runningSceneIndex : (_host?.CurrentSceneIndex ?? -1);
                // Resolved before EndResizeOverlay, which clears _runningTaskId.
                string? taskId = ResolveRunningTaskId(playlistUuid, sceneIndex);
                NLogHelper.LogInfo(LogModuleType.Data,
                    $"AiResize 取消准备 DELETE history taskId={taskId ?? "-"} pl={playlistUuid ?? "-"} scene={sceneIndex}");
                try
                {
                    _runCts?.Cancel();
                }
                catch
                {
                }

                EndResizeOverlay();
                if (!string.IsNullOrWhiteSpace(playlistUuid) && sceneIndex >= 0)
                {
                    var pl = _host?.PlayList;
                    // Acknowledges only when the index is still a valid page of the current
                    // playlist.
                    if (pl != null && sceneIndex < pl.SceneItems.Count)
                    {
                        _service.AcknowledgeSession(playlistUuid, sceneIndex, pl.SceneItems[sceneIndex].Uuid.ToString());
                    }

                    RestoreOfferAfterFail(playlistUuid, sceneIndex);
                    _ = RequestCancelCloudAsync(playlistUuid, sceneIndex, taskId);
                }
                else
                {
                    RestoreOfferAfterFail(playlistUuid ?? string.Empty, sceneIndex);
                }
            },
            () => NLogHelper.LogInfo(LogModuleType.Data, "AiResize Overlay 取消已放弃"));
    }

    /// <summary>
    /// Looks for a task id in order: the cached field, the in-memory session, the persisted row for
    /// the page, then any persisted running row of the playlist. Example: no field and no session
    /// but a persisted row for the page returns that row's id.
    /// </summary>
    private string? ResolveRunningTaskId(string? playlistUuid, int sceneIndex)
    {
        if (!string.IsNullOrWhiteSpace(_runningTaskId))
        {
            return _runningTaskId;
        }

        if (string.IsNullOrWhiteSpace(playlistUuid) || sceneIndex < 0)
        {
            return null;
        }

        AiResizeSessionSnapshot? snapshot = _service.TryGetSession(playlistUuid, sceneIndex);
        if (!string.IsNullOrWhiteSpace(snapshot?.TaskId))
        {
            return snapshot!.TaskId;
        }

        PlayListData? playList = _host?.PlayList;
        // Outside the playlist, or with no playlist, only the playlist-wide persisted row is
        // tried.
        if (playList != null && sceneIndex < playList.SceneItems.Count)
        {
            string pageUuid = playList.SceneItems[sceneIndex].Uuid.ToString();
            string? fromPage = _service.TryGetPersistedRunning(playlistUuid, pageUuid)?.TaskId;
            if (fromPage != null)
            {
                return fromPage;
            }

            AiResizePersistedRunning? any = _service.TryGetAnyPersistedRunning(playlistUuid);
            return any?.TaskId;
        }

        return _service.TryGetAnyPersistedRunning(playlistUuid)?.TaskId;
    }

    /// <summary>
    /// Callers discard the task, so exceptions are logged here instead of rethrown.
    /// </summary>
    private async Task RequestCancelCloudAsync(string playlistUuid, int sceneIndex, string? taskId)
    {
        try
        {
            await _service.RequestCancelAsync(playlistUuid ?? string.Empty, sceneIndex, taskId).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            NLogHelper.LogWarn(LogModuleType.Data, "AiResize 取消云任务异常: " + ex.Message);
        }
    }

    /// <summary>60012 提示窗：目前有进行中的自适应处理，请等待完成后再继续执行。</summary>
    private static void PromptWaitPreviousAiTask()
    {
        string title = ResourceDictionaryManager.GetResource("AiResize_WaitPrevious");
        Brireria.UI.Common.Component.Windows.WindowManagement.ShowDialogWindow(
            Brireria.UI.Common.Enum.DialogType.Confirmation,
            System.Windows.Visibility.Visible,
            title,
            "",
            null,
            null);
    }

    private void PromptUpgradeForVersionTooLow()
    {
        // Passes the business code with no extra data; the presenter decides how to show it.
        _errorPresenter.PresentBusinessCode(60009, null);
    }

    /// <summary>
    /// Ends the failed overlay first, then either reapplies a cached download result or resubmits
    /// the cached input as a new run.
    /// </summary>
    private void OnRetryFromOverlay()
    {
        EndResizeOverlay();

        if (_host == null)
        {
            return;
        }

        // Download retry needs both the flag from the last failed overlay and a cached result
        // JSON.
        if (_lastFailWasDownload && !string.IsNullOrWhiteSpace(_cachedResultJsonForDownloadRetry))
        {
            _ = RetryDownloadApplyAsync(_cachedResultJsonForDownloadRetry!);
            return;
        }

        if (string.IsNullOrWhiteSpace(_cachedJsonForRetry) || _cachedSceneForRetry < 0)
        {
            return;
        }

        // 设计单 §3：重跑 AI，不补下载
        _offerSceneIndex = _cachedSceneForRetry;
        _pendingPolotnoJson = _cachedJsonForRetry;
        IsButtonVisible = false;
        OnRunClicked();
    }

    /// <summary>
    /// Reapplies a cached result JSON with a download-style overlay instead of running the AI
    /// again.
    /// </summary>
    private async Task RetryDownloadApplyAsync(string resultJson)
    {
        if (_host == null)
        {
            return;
        }

        PlayListData? playList = _host.PlayList;
        // Uses the cached scene when there is one, otherwise the host's current page.
        int sceneIndex = _cachedSceneForRetry >= 0 ? _cachedSceneForRetry : _host.CurrentSceneIndex;
        string uuid = playList?.Uuid ?? string.Empty;
        if (playList == null || sceneIndex < 0 || sceneIndex >= playList.SceneItems.Count)
        {
            return;
        }

        // DownloadRetry 前若仍在跑 AI（probe/resume），不能重置 _isRunningLocal（否则清掉轮询身份）
        bool keepRunningIdentity = _isRunningLocal;
        _isRunningLocal = true;
        _runningPlaylistUuid = uuid;
        _runningSceneIndex = sceneIndex;
        // New run token; any earlier run's updates now back off.
        int generation = Interlocked.Increment(ref _runGeneration);
        IsButtonVisible = false;
        string pageUuid = playList.SceneItems[sceneIndex].Uuid.ToString();

        // 已有 Cts（probe 或主轮询）则复用，不 Dispose 正在取消的 probe
        if (!keepRunningIdentity)
        {
            _runCts?.Dispose();
        }

        // A new source is created in both cases, so this retry can be cancelled separately.
        _runCts = new CancellationTokenSource();
        CancellationToken token = _runCts.Token;
        // Download view starting at 0%.
        ShowDownloadingOverlay(0);

        try
        {
            var progress = new Progress<AiResizeUiProgress>(p => PostProgressToUi(p, generation));
            AiResizeServiceResult result = await _service.RetryApplyAsync(
                uuid,
                sceneIndex,
                playList,
                resultJson,
                _host.CanvasWidth,
                _host.CanvasHeight,
                progress,
                token).ConfigureAwait(true);

            if (generation != Volatile.Read(ref _runGeneration))
            {
                return;
            }

            if (result.IsSuccess)
            {
                EndResizeOverlay();
                if (IsTerminalContextVisible(uuid, sceneIndex))
                {
                    _service.AcknowledgeSession(uuid, sceneIndex, pageUuid);
                    try
                    {
                        await _host.RefreshCanvasIfCurrentAsync(sceneIndex).ConfigureAwait(true);
                    }
                    catch (Exception ex)
                    {
                        NLogHelper.LogWarn(LogModuleType.Data, "AiResize 下载重试刷画布失败: " + ex.Message);
                    }

                    ClearOffer();
                    // The download cache is cleared only after success on the visible page, so an
                    // off-page success keeps it.
                    _cachedResultJsonForDownloadRetry = null;
                    _lastFailWasDownload = false;
                }
                else
                {
                    NLogHelper.LogInfo(
                        LogModuleType.Data,
                        $"AiResize 下载重试成功但用户已离开运行页，保留未读通知 pl={uuid} scene={sceneIndex}");
                }
            }
            else
            {
                // Cancel ends quietly and brings the offer back.
                if (string.Equals(result.ErrorCode, "canceled", StringComparison.Ordinal))
                {
                    EndResizeOverlay();
                    _service.AcknowledgeSession(uuid, sceneIndex, pageUuid);
                    RestoreOfferAfterFail(uuid, sceneIndex);
                    return;
                }

                // A new failure may carry newer result JSON; the overlay type follows its error
                // code.
                CacheDownloadRetryJson(result);
                ShowFailedOverlay(MapErrorResource(result.ErrorCode, result.ErrorMessage), uuid, sceneIndex,
                    IsDownloadFailError(result.ErrorCode));
                if (IsTerminalContextVisible(uuid, sceneIndex))
                {
                    _service.AcknowledgeSession(uuid, sceneIndex, pageUuid);
                }
            }
        }
        catch (OperationCanceledException)
        {
            if (_uiAttached && generation == Volatile.Read(ref _runGeneration))
            {
                EndResizeOverlay();
                _service.AcknowledgeSession(uuid, sceneIndex, pageUuid);
                RestoreOfferAfterFail(uuid, sceneIndex);
            }
        }
        catch (Exception ex)
        {
            NLogHelper.LogError(LogModuleType.Data, "AiResize 下载重试异常", ex);
            if (_uiAttached && generation == Volatile.Read(ref _runGeneration))
            {
                // Unexpected exceptions always show the download-fail overlay.
                ShowFailedOverlay(ResourceDictionaryManager.GetResource("AiResize_Overlay_FailDownload"), uuid,
                    sceneIndex, true);
                if (IsTerminalContextVisible(uuid, sceneIndex))
                {
                    _service.AcknowledgeSession(uuid, sceneIndex, pageUuid);
                }
            }
        }
        finally
        {
            // Only the current generation clears the running flag; detached panels also release
            // the list lock.
            if (generation == Volatile.Read(ref _runGeneration))
            {
                _isRunningLocal = false;
                if (!_uiAttached)
                {
                    ReleaseResizeSessionLockAfterDetach(uuid);
                }

                CommandManager.InvalidateRequerySuggested();
            }
        }
    }

    /// <summary>download_failed 响应体内含 resultPolotnoJson → 重试走 DownloadRetry（轻交付 §5.1）。</summary>
    private void CacheDownloadRetryJson(AiResizeServiceResult result)
    {
        if (!string.IsNullOrWhiteSpace(result.ResultPolotnoJsonForRetry))
        {
            _cachedResultJsonForDownloadRetry = result.ResultPolotnoJsonForRetry;
        }
    }

    /// <summary>
    /// Closes the failed overlay; the offer was already restored when it opened.
    /// </summary>
    private void OnCloseFailedOverlay()
    {
        EndResizeOverlay();
    }

    /// <summary>
    /// Brings the button back after a failure. With cached input for the same page it restores the
    /// offer from that cache; otherwise it keeps any pending JSON. Example: a click on page 2 fails
    /// and the cache holds page 2, so the button shows; a resumed job on page 3 with no pending
    /// JSON stays hidden.
    /// </summary>
    private void RestoreOfferAfterFail(string? uuid, int sceneIndex)
    {
        if (!string.IsNullOrWhiteSpace(_cachedJsonForRetry) && _cachedSceneForRetry == sceneIndex)
        {
            _offerSceneIndex = sceneIndex;
            _offerPlaylistUuid = uuid;
            _pendingPolotnoJson = _cachedJsonForRetry;
            IsButtonVisible = true;
            CommandManager.InvalidateRequerySuggested();
            return;
        }

        _offerSceneIndex = sceneIndex;
        _offerPlaylistUuid = uuid;
        IsButtonVisible = !string.IsNullOrWhiteSpace(_pendingPolotnoJson);
        CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>
    /// 离开运行页：只摘 overlay 视觉，保留 _overlayOwner（与 Beautify 同构：
    /// 不在 hide 路径 ResetStepsPending/SetSessionLock(false)/EndOverlay）。
    /// </summary>
    private void HideOverlayVisualKeepOwner()
    {
        _overlayHost?.HideOverlayVisual();
    }

    /// <summary>当前宿主是否仍是 AI 自适应名下任务（计时/步骤/日志）。</summary>
    private bool IsRunningOverlayContextVisible()
    {
        if (!_uiAttached || _host == null ||
            string.IsNullOrWhiteSpace(_runningPlaylistUuid) || _runningSceneIndex < 0)
        {
            return false;
        }

        return string.Equals(_host.PlayList?.Uuid, _runningPlaylistUuid, StringComparison.Ordinal) &&
               _host.CurrentSceneIndex == _runningSceneIndex;
    }

    /// <summary>失败/提示类盖板仅在当前页渲染，否则宿主已离开发起页（用 call-site 的 uuid/scene，非 _running*）。</summary>
    private bool IsTerminalContextVisible(string? uuid, int sceneIndex)
    {
        if (!_uiAttached || _host == null)
        {
            return false;
        }

        return string.Equals(_host.PlayList?.Uuid, uuid, StringComparison.Ordinal) &&
               _host.CurrentSceneIndex == sceneIndex;
    }

    /// <summary>
    /// Ends the Resize overlay. The generation goes up first so in-flight callbacks and finally
    /// blocks of the ending run back off, and the list lock is released before the running uuid it
    /// reads is cleared.
    /// </summary>
    private void EndResizeOverlay()
    {
        Interlocked.Increment(ref _runGeneration);
        _isRunningLocal = false;
        AiBeautifyListLockHelper.SetSessionLock(_runningPlaylistUuid, false);
        _overlayHost?.EndOverlay(AiOverlayOwner.Resize);
        _runningPlaylistUuid = null;
        _runningSceneIndex = -1;
        _runningTaskId = null;
    }

    /// <summary>
    /// Used when the panel is detached: releases the list lock and running fields without touching
    /// the overlay. The given uuid wins; the running uuid is the fallback.
    /// </summary>
    private void ReleaseResizeSessionLockAfterDetach(string? uuid)
    {
        AiBeautifyListLockHelper.SetSessionLock(uuid ?? _runningPlaylistUuid, false);
        _runningPlaylistUuid = null;
        _runningSceneIndex = -1;
        _runningTaskId = null;
    }

    /// <summary>未登录类错误码（not_logged_in / unauthorized）。</summary>
    private static bool IsLoginRequiredError(string? errorCode)
    {
        // Exact, case-sensitive match; other spellings are not treated as login errors.
        return string.Equals(errorCode, "not_logged_in", StringComparison.Ordinal) ||
               string.Equals(errorCode, "unauthorized", StringComparison.Ordinal);
    }

    /// <summary>
    /// True when the token appears anywhere in the code or the message.
    /// </summary>
    private static bool IsWaitPreviousError(string? errorCode, string? errorMessage = null)
    {
        if (ContainsWaitPreviousToken(errorCode) || ContainsWaitPreviousToken(errorMessage))
        {
            return true;
        }

        // validation_error 且消息含 60012 也视为等待上一单
        return string.Equals(errorCode, "validation_error", StringComparison.Ordinal) &&
               ContainsWaitPreviousToken(errorMessage);
    }

    /// <summary>60008 → 积分不足 Toast（「你的剩余积分不足，请补充积分后再使用」）。</summary>
    private static bool IsPointsInsufficientError(string? errorCode)
    {
        // Exact match on the code only; the message is not examined.
        return string.Equals(errorCode, "60008", StringComparison.Ordinal) ||
               string.Equals(errorCode, "60008", StringComparison.Ordinal);
    }

    /// <summary>60009 → 升级窗体（VersionTooLow）。</summary>
    private static bool IsVersionTooLowError(string? errorCode)
    {
        // Exact match on the code.
        return string.Equals(errorCode, "60009", StringComparison.Ordinal);
    }

    /// <summary>1001005 无资源权限 → Toast。</summary>
    private static bool IsNoPermissionError(string? errorCode)
    {
        // Exact match on the code.
        return string.Equals(errorCode, "1001005", StringComparison.Ordinal) ||
               string.Equals(errorCode, "1001005", StringComparison.Ordinal);
    }

    /// <summary>
    /// Empty or whitespace input never matches; otherwise any occurrence of the token counts, so
    /// the message "code 60012: busy" matches.
    /// </summary>
    private static bool ContainsWaitPreviousToken(string? value)
    {
        return !string.IsNullOrWhiteSpace(value) &&
               (string.Equals(value, "60012", StringComparison.Ordinal) ||
                string.Equals(value, "60012", StringComparison.Ordinal) ||
                value.IndexOf("60012", StringComparison.Ordinal) >= 0);
    }

    /// <summary>导入/保存失败视为下载失败，重试按原 resultPolotnoJson 走下载重试。</summary>
    private static bool IsDownloadFailError(string? errorCode)
    {
        // These two codes mark failures after the result came back, which retry can reapply from
        // the cached result JSON.
        return string.Equals(errorCode, "import_failed", StringComparison.Ordinal) ||
               string.Equals(errorCode, "save_failed", StringComparison.Ordinal);
    }

    /// <summary>
    /// Chooses the base text by error code, then may append the server message in full-width
    /// parentheses.
    /// </summary>
    private static string MapErrorResource(string? errorCode, string? errorMessage)
    {
        string message = errorCode switch
        {
            "60008" => ResourceDictionaryManager.GetResource("AiResize_PointsInsufficient"),
            "60012" => ResourceDictionaryManager.GetResource("AiResize_WaitPrevious"),
            "already_running" => ResourceDictionaryManager.GetResource("AiResize_AlreadyRunning"),
            "not_logged_in" or "unauthorized" => ResourceDictionaryManager.GetResource("AiResize_NotLoggedIn"),
            "1001005" => ResourceDictionaryManager.GetResource("AiResize_NoPermission"),
            "canceled" => ResourceDictionaryManager.GetResource("AiResize_Cancel"),
            "import_failed" or "save_failed" => ResourceDictionaryManager.GetResource("AiResize_Overlay_FailDownload"),
            _ => ResourceDictionaryManager.GetResource("AiResize_Overlay_Fail")
        };

        // Download codes, "failed" and an empty code return the base text without the server
        // message.
        if (string.Equals(errorCode, "import_failed", StringComparison.Ordinal) ||
            string.Equals(errorCode, "save_failed", StringComparison.Ordinal) ||
            string.Equals(errorCode, "failed", StringComparison.Ordinal) ||
            string.IsNullOrWhiteSpace(errorCode))
        {
            return message;
        }

        // Example: code "timeout" with message "server busy" gives the generic failure text plus
        // "（server busy）"; a message equal to the code, or the canceled code, adds nothing.
        if (!string.IsNullOrWhiteSpace(errorMessage) &&
            !string.Equals(errorMessage, errorCode, StringComparison.Ordinal) &&
            !string.Equals(errorCode, "canceled", StringComparison.Ordinal))
        {
            return message + "（" + errorMessage + "）";
        }

        return message;
    }
}
