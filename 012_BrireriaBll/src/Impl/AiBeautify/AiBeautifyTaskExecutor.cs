/*
 * Runs an AI beautify job for one playlist page from start to finish. It validates the request,
 * takes the process-wide task slot, snapshots the page row, builds the polotno JSON and submits it
 * through the gateway. It then records the returned history id in the row, waits for a terminal
 * cloud state and localizes the result into the page's asset directory. The _active* fields,
 * guarded by _ctsGate, point at the one operation this executor currently owns, so CancelAsync,
 * IsRunningInProcess and RestoreOrDeleteOnCancel can find its token source, page and cloud id.
 * Every persisted state change goes through UpsertStatus (database, memory cache, status feed),
 * and every UI signal goes through Raise. ResumeByTaskIdAsync, ResumePersistedAfterLoginAsync and
 * RetryLocalizeAsync restart the wait or the localization from the TaskId kept in the row instead
 * of submitting again.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Brireria.Base.Log;
using Brireria.Bll.Interface.AiBeautify;
using Brireria.Core.AiBeautify.Asset;
using Brireria.Core.AiBeautify.Model;
using Brireria.Base.Utils.Helper;
using Brireria.Core.AiBeautify.Repository;
using Brireria.Core.AiCommon.Api;
using System.Collections.Generic;
using Brireria.Core.AiCommon.Model;
using Brireria.Core.AiCommon.Error;
using Brireria.Core.AiCommon.Progress;
using Brireria.Core.AiCommon.Slot;

namespace Brireria.Bll.Impl.AiBeautify
{
    /// <summary>
    /// AI 美化任务执行器：编排 提交→任务 ID→等待→下载 全流程。
    /// 全过程以 <c>(playListUuid, pageUuid)</c> 为业务锁。
    /// 提交链合成完整 polotno JSON；结果 JSON 写盘并经本地化栈下载资源。
    /// </summary>
    public sealed class AiBeautifyTaskExecutor : IAiBeautifyTaskService
    {
        /// <summary>
        /// Page rows are read before each decision and written through UpsertStatus,
        /// RestoreOrDeleteOnCancel and DeletePageRowToFirstPaint.
        /// </summary>
        private readonly AiBeautifyPageRepository _repo;
        /// <summary>
        /// Kept in step with the repository: UpsertStatus puts the written row,
        /// DeletePageRowToFirstPaint removes it, and a successful cancel restore re-reads the row
        /// from the database before putting it.
        /// </summary>
        private readonly AiBeautifyPageMemoryCache _cache;
        private readonly AiCommonGateway _gateway;
        private readonly AiCommonHistoryWaiter _waiter;
        private readonly AiBeautifySubmitConverter _converter;
        private readonly AiBeautifyAssetStore _assets;
        private readonly AiBeautifyResourceLocalizer _localizer;
        /// <summary>
        /// Each public entry point acquires this slot before doing cloud or disk work and releases
        /// it in its own finally. A busy slot turns into error code 60012 for the caller.
        /// </summary>
        private readonly AiCommonTaskSlot _slot;
        /// <summary>
        /// Lock object for the _active* fields and _cancelLocalHandled, which are read and written
        /// together by several concurrently running async paths.
        /// </summary>
        private readonly object _ctsGate = new();
        /// <summary>
        /// Linked token source of the operation that registered last. Registering a new operation
        /// disposes the previous instance. Each operation clears the pointer in its finally only if
        /// it still holds its own instance, so a newer registration is never wiped by an older one.
        /// </summary>
        private CancellationTokenSource? _activeCts;
        /// <summary>
        /// Together with _activePageUuid this identifies the page the active operation works on.
        /// CancelAsync and RestoreOrDeleteOnCancel only act when both match exactly (ordinal
        /// comparison).
        /// </summary>
        private string? _activePlayListUuid;
        private string? _activePageUuid;
        /// <summary>
        /// Cloud history id of the active operation. It stays null until a submit is accepted or an
        /// existing TaskId is adopted. CancelAsync deletes this cloud task, and the cancel restore
        /// writes it back as TaskId.
        /// </summary>
        private long? _activeHistoryId;
        /// <summary>
        /// 当前在跑任务开始时的行快照。
        /// 取消时若快照为 Ready 则据此恢复原状，否则删行。
        /// </summary>
        private AiBeautifyPageEntity? _activePrevRow;
        /// <summary>
        /// Cancel 本地清理已执行标记：
        /// CancelAsync 抢先消费 Restore 后，linked CTS 取消仍会唤醒在飞 SubmitAsync 的
        /// OperationCanceledException 分支，再调 RestoreOrDeleteOnCancel。
        /// 置位后后到的 Restore 直接跳过。受 _ctsGate 保护。
        /// </summary>
        private bool _cancelLocalHandled;

        /// <summary>
        /// All collaborators except the slot are required. A missing slot falls back to the shared
        /// AiCommonTaskSlot.Instance, so executors built without one compete for the same single
        /// slot.
        /// </summary>
        public AiBeautifyTaskExecutor(
            AiBeautifyPageRepository repo,
            AiBeautifyPageMemoryCache cache,
            AiCommonGateway gateway,
            AiCommonHistoryWaiter waiter,
            AiBeautifySubmitConverter converter,
            AiBeautifyAssetStore assets,
            AiBeautifyResourceLocalizer localizer,
            AiCommonTaskSlot? slot = null)
        {
            _repo = repo ?? throw new ArgumentNullException(nameof(repo));
            _cache = cache ?? throw new ArgumentNullException(nameof(cache));
            _gateway = gateway ?? throw new ArgumentNullException(nameof(gateway));
            _waiter = waiter ?? throw new ArgumentNullException(nameof(waiter));
            _converter = converter ?? throw new ArgumentNullException(nameof(converter));
            _assets = assets ?? throw new ArgumentNullException(nameof(assets));
            _localizer = localizer ?? throw new ArgumentNullException(nameof(localizer));
            // Any null dependency above throws before the object exists, so later code never
            // null-checks these fields.
            _slot = slot ?? AiCommonTaskSlot.Instance;
        }

        /// <summary>进度回调（安全线程由订阅方自行决定，可能是 ThreadPool）。</summary>
        public event Action<AiBeautifyTaskProgressEvent>? ProgressChanged;

        /// <summary>
        /// 提交一次美化任务。流程：
        /// 1) 转换为 polotno 完整 JSON（ResourceJson）；
        /// 2) 提交云端拿到 taskId；
        /// 3) 等待终态 → 下载；
        /// 4) 写库 <c>BeautifyStatus.Ready</c>。
        /// </summary>
        public async Task SubmitAsync(AiBeautifySubmitRequest request, CancellationToken cancellationToken = default)
        {
            // A null request throws, but every other validation failure below returns normally and
            // reports only through a Failed progress event.
            ArgumentNullException.ThrowIfNull(request);
            // Blank ids are rejected before the slot is taken, so nothing needs releasing. The
            // event still carries the blank ids as given, with step 0 and code -999.
            if (string.IsNullOrWhiteSpace(request.PlayListUuid) ||
                string.IsNullOrWhiteSpace(request.PageUuid))
            {
                NLogHelper.LogInfo(LogModuleType.General,
                    "【AiBeautify】Submit rejected: empty uuid pl=" + request.PlayListUuid +
                    " page=" + request.PageUuid);
                Raise(request, 0, AiBeautifyTaskProgressKind.Failed, -999);
                return;
            }

            // A null and an empty node list are treated alike: Failed with -999, no row written,
            // no slot held.
            if (request.Nodes == null || request.Nodes.Count == 0)
            {
                NLogHelper.LogInfo(LogModuleType.General,
                    "【AiBeautify】Submit rejected: empty nodes pl=" + request.PlayListUuid +
                    " page=" + request.PageUuid);
                Raise(request, 0, AiBeautifyTaskProgressKind.Failed, -999);
                return;
            }

            // 全核共享槽位：任一 AI 核在飞 → Busy（60012）。
            if (!_slot.TryAcquire())
            {
                NLogHelper.LogInfo(LogModuleType.General,
                    "【AiBeautify】Submit rejected: slot busy pl=" + request.PlayListUuid +
                    " page=" + request.PageUuid);
                Raise(request, 0, AiBeautifyTaskProgressKind.Failed, 60012);
                return;
            }

            // From here the slot is held, and every exit path must reach one of the Release calls
            // below.
            NLogHelper.LogInfo(LogModuleType.General,
                $"【AiBeautify】Submit start pl={request.PlayListUuid} page={request.PageUuid} " +
                $"nodes={request.Nodes.Count}");

            // A linked source lets CancelAsync cancel this run without owning the caller's token,
            // while cancellation of the caller's token still flows in. It is registered as
            // _activeCts below.
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            try
            {
                // 读取当前版本作为回滚快照。
                AiBeautifyPageEntity? prevRow;
                // The repository read happens before the try/finally that releases the slot. A
                // throw here therefore has to release the slot itself before rethrowing.
                try
                {
                    prevRow = _repo.Get(request.PlayListUuid, request.PageUuid);
                }
                catch
                {
                    _slot.Release();
                    throw;
                }
                // Registers this run as the active one. Any previously registered source is
                // disposed here, and the cancel-cleanup flag is reset so a cancel of this run may
                // clean up once.
                lock (_ctsGate)
                {
                    _activeCts?.Dispose();
                    _activeCts = linked;
                    _activePlayListUuid = request.PlayListUuid;
                    _activePageUuid = request.PageUuid;
                    _activeHistoryId = null;
                    // This snapshot decides how a cancel reverts: a Ready snapshot is restored,
                    // anything else (including null for a page never beautified) leads to deleting
                    // the row.
                    _activePrevRow = prevRow;
                    _cancelLocalHandled = false;
                }

                // Set only after this call has written a row. The cancel handler uses it to decide
                // whether a revert is needed, and the generic exception handler uses it to decide
                // whether to mark the row Failed.
                bool wroteRunning = false;
                try
                {
                    // 文案：「正在提交任务」。
                    Raise(request, 0, AiBeautifyTaskProgressKind.Running, null);

                    // 旧行为 Failed 且留有 TaskId：先探云端状态，仍在跑则接管等待，
                    // 已成功则直接本地化，其余情况落到下面重新提交。
                    if (prevRow != null
                        && prevRow.BeautifyStatus == BeautifyStatus.Failed
                        && long.TryParse(prevRow.TaskId, out long orphanHid)
                        && orphanHid > 0)
                    {
                        // Orphan probe: a previous run left the row Failed with a positive numeric
                        // TaskId. The linked token makes a cancel interrupt the probe. A
                        // non-numeric or non-positive TaskId skips the probe and goes straight to
                        // a fresh submit.
                        var (statusRec, statusErr) =
                            await _gateway.GetHistoryStatusAsync(orphanHid, linked.Token).ConfigureAwait(false);
                        if (statusErr == null && statusRec != null)
                        {
                            // The code treats 5 as the success state and 6 as the failure state,
                            // so any other status means the cloud task is still in progress and is
                            // taken over instead of submitted twice.
                            if (statusRec.Status != 5 && statusRec.Status != 6)
                            {
                                NLogHelper.LogInfo(LogModuleType.General,
                                    $"【AiBeautify】Adopt orphan: still running hid={orphanHid} " +
                                    $"pl={request.PlayListUuid} page={request.PageUuid} status={statusRec.Status}");
                                // Publishing the adopted id lets CancelAsync delete this cloud
                                // task and lets the cancel restore reference it.
                                lock (_ctsGate) { _activeHistoryId = orphanHid; }
                                // canRevert null keeps the existing CanRevertToOriginal value of
                                // the old row.
                                UpsertStatus(request.PlayListUuid, request.PageUuid,
                                    BeautifyStatus.Running,
                                    taskId: orphanHid.ToString(),
                                    canRevert: null,
                                    notify: AiNotifyState.InProgress);
                                // Marks the row as written, so a cancel during the adopted wait
                                // reverts it through RestoreOrDeleteOnCancel.
                                wroteRunning = true;
                                Raise(request, 1, AiBeautifyTaskProgressKind.Running, null);
                                // The adopted wait ends the call. The converter and the submit
                                // below never run for an adopted task.
                                await WaitThenLocalizeAndRaiseReadyAsync(
                                        request.PlayListUuid, request.PageUuid, orphanHid, linked.Token)
                                    .ConfigureAwait(false);
                                return;
                            }

                            // Success with a non-empty result is localized directly, without
                            // polling. Success with an empty result falls through to the resubmit
                            // below.
                            if (statusRec.Status == 5
                                && !string.IsNullOrWhiteSpace(statusRec.ResultData))
                            {
                                NLogHelper.LogInfo(LogModuleType.General,
                                    $"【AiBeautify】Adopt orphan: already success hid={orphanHid} " +
                                    $"pl={request.PlayListUuid} page={request.PageUuid}");
                                lock (_ctsGate) { _activeHistoryId = orphanHid; }
                                // Downloading plus InProgress shows the page as still busy while
                                // the assets are fetched.
                                UpsertStatus(request.PlayListUuid, request.PageUuid,
                                    BeautifyStatus.Downloading,
                                    taskId: orphanHid.ToString(),
                                    canRevert: null,
                                    notify: AiNotifyState.InProgress);
                                wroteRunning = true;
                                // On failure LocalizeResultAsync has already written the failure
                                // status and raised Failed, so only the success branch needs
                                // further work here.
                                bool localized = await LocalizeResultAsync(
                                    request.PlayListUuid, request.PageUuid,
                                    statusRec, orphanHid, linked.Token).ConfigureAwait(false);
                                if (localized)
                                {
                                    // canRevert 1 marks the page as revertible to its original
                                    // once a beautified version is in place.
                                    UpsertStatus(request.PlayListUuid, request.PageUuid,
                                        BeautifyStatus.Ready,
                                        taskId: orphanHid.ToString(),
                                        canRevert: 1,
                                        notify: AiNotifyState.Ready);
                                    NLogHelper.LogInfo(LogModuleType.General,
                                        $"【AiBeautify】Ready(adopted) pl={request.PlayListUuid} " +
                                        $"page={request.PageUuid} hid={orphanHid}");
                                    // Same final step index that every Ready event in this class
                                    // uses.
                                    Raise(new AiBeautifyTaskProgressEvent
                                    {
                                        PlayListUuid = request.PlayListUuid,
                                        PageUuid = request.PageUuid,
                                        StepIndex = AiCommonStepProgress.ApplyStepIndex(4, 4),
                                        Kind = AiBeautifyTaskProgressKind.Ready,
                                    });
                                }
                                // The call returns whether or not localization succeeded, so a
                                // failed localization of an adopted task is not resubmitted here.
                                return;
                            }

                            // 云端已完结但无成功 resultData（6 等）→ 落到下面重提
                            NLogHelper.LogInfo(LogModuleType.General,
                                $"【AiBeautify】Adopt orphan: terminal in cloud hid={orphanHid} " +
                                $"status={statusRec.Status} resultEmpty={string.IsNullOrWhiteSpace(statusRec.ResultData)} → resubmit");
                        }
                        else
                        {
                            // A failed probe (error or null record) is not treated as fatal: the
                            // old TaskId is abandoned and a new task is submitted.
                            NLogHelper.LogInfo(LogModuleType.General,
                                $"【AiBeautify】Adopt orphan: status query failed hid={orphanHid} " +
                                $"err={statusErr?.Code} → resubmit");
                        }
                    }

                    // Conversion failure reports the converter's code, or -999 when it returned a
                    // blank JSON without an error. No row has been written on this path, so the
                    // previous row stays as it was.
                    var (resourceJson, convertError) =
                        await _converter.BuildPolotnoJsonAsync(request, linked.Token).ConfigureAwait(false);
                    if (convertError != null || string.IsNullOrWhiteSpace(resourceJson))
                    {
                        int failCode = convertError?.Code ?? -999;
                        NLogHelper.LogInfo(LogModuleType.General,
                            $"【AiBeautify】Submit convert failed pl={request.PlayListUuid} " +
                            $"page={request.PageUuid} code={failCode} detail={convertError?.MessageKey}");
                        Raise(request, 0, AiBeautifyTaskProgressKind.Failed, failCode);
                        return;
                    }

                    NLogHelper.LogDebug(LogModuleType.General,
                        $"【AiBeautify】Submit polotno ready pl={request.PlayListUuid} " +
                        $"page={request.PageUuid} bytes={resourceJson.Length}");

                    // The IANA zone id is sent with the submission alongside the style,
                    // composition and prompt from the request.
                    string timeZone = DateTimeHelper.GetCurrentIanaTimeZoneId();
                    // Submitted with CancellationToken.None, so a cancel cannot abort the HTTP
                    // call half way. If the server accepts, the id is known and the cancellation
                    // check below can delete the cloud task instead of leaving it orphaned.
                    var submitResult = await _gateway.SubmitBeautifyAsync(
                        resourceJson, timeZone, request.StyleId, request.CompositionId, request.Prompt,
                        CancellationToken.None).ConfigureAwait(false);

                    // A missing record counts as failure even when IsSuccess is true. The code
                    // falls back to -999 when the result has no error.
                    if (!submitResult.IsSuccess || submitResult.Record == null)
                    {
                        int failCode = submitResult.Error?.Code ?? -999;
                        NLogHelper.LogInfo(LogModuleType.General,
                            $"【AiBeautify】Submit cloud failed pl={request.PlayListUuid} " +
                            $"page={request.PageUuid} code={failCode}");
                        Raise(request, 0, AiBeautifyTaskProgressKind.Failed, failCode);
                        return;
                    }

                    // From this point a cloud task exists, and every exit must either persist its
                    // id or delete it.
                    long historyId = submitResult.Record.Id;
                    lock (_ctsGate) { _activeHistoryId = historyId; }

                    NLogHelper.LogInfo(LogModuleType.General,
                        $"【AiBeautify】Submit accepted hid={historyId} " +
                        $"pl={request.PlayListUuid} page={request.PageUuid}");

                    // 取消在“提交在飞”期间发生：服务端 taskId 已建但行还未写入。
                    // 直接删云端任务并回滚本地行，杜绝“取消后冒出美化成功的行”的悬空竞态。
                    if (linked.Token.IsCancellationRequested)
                    {
                        // A cancel that arrived during the submit call: the cloud task is deleted
                        // and the local row is reverted before anything Running is written.
                        NLogHelper.LogInfo(LogModuleType.General,
                            $"【AiBeautify】Submit accepted but cancelled in-flight pl={request.PlayListUuid} " +
                            $"page={request.PageUuid} hid={historyId}");
                        try
                        {
                            // Deletion uses CancellationToken.None because the linked token is
                            // already cancelled. A failed deletion is only logged.
                            await _gateway.DeleteHistoryAsync(historyId, CancellationToken.None)
                                .ConfigureAwait(false);
                            NLogHelper.LogInfo(LogModuleType.General,
                                $"【AiBeautify】Submit cancelled-in-flight DeleteHistory ok hid={historyId}");
                        }
                        catch (Exception exDel)
                        {
                            NLogHelper.LogError(LogModuleType.General,
                                $"【AiBeautify】Submit cancelled-in-flight DeleteHistory failed hid={historyId}",
                                exDel);
                        }

                        // RestoreOrDeleteOnCancel still runs although wroteRunning is false. It
                        // restores a Ready snapshot or deletes the row, and it is skipped when
                        // CancelAsync already consumed the cleanup.
                        Raise(request, 0, AiBeautifyTaskProgressKind.Cancelled, null);
                        RestoreOrDeleteOnCancel(request.PlayListUuid, request.PageUuid);
                        return;
                    }

                    // 行内长等待 taskId 持久化。
                    UpsertStatus(request.PlayListUuid, request.PageUuid,
                        BeautifyStatus.Running, historyId.ToString(), null, AiNotifyState.InProgress);
                    // From here a cancel must revert the row, because it now holds Running and the
                    // new history id.
                    wroteRunning = true;

                    // Step 1 tells subscribers the task was accepted and is now being processed in
                    // the cloud.
                    Raise(request, 1, AiBeautifyTaskProgressKind.Running, null);
                    NLogHelper.LogInfo(LogModuleType.General,
                        $"【AiBeautify】Submit raised step=1 hid={historyId}, enter HistoryWait");

                    // Success, failure and localization all finish inside this call, including the
                    // final Upsert and the terminal event.
                    await WaitThenLocalizeAndRaiseReadyAsync(
                            request.PlayListUuid, request.PageUuid, historyId, linked.Token)
                        .ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    // A Cancelled event is always raised here. When CancelAsync already ran its
                    // cleanup, the flag makes RestoreOrDeleteOnCancel return without touching the
                    // row again, so the data is reverted once.
                    NLogHelper.LogInfo(LogModuleType.General,
                        "【AiBeautify】Submit cancelled pl=" + request.PlayListUuid + " page=" + request.PageUuid);
                    Raise(request, 0, AiBeautifyTaskProgressKind.Cancelled, null);
                    // 取消回滚：已写过行 → 恢复/删除；尚未写入则无需动库。
                    if (wroteRunning)
                    {
                        RestoreOrDeleteOnCancel(request.PlayListUuid, request.PageUuid);
                    }
                }
                catch (Exception ex)
                {
                    // Any other exception reports -999. For example, a wait for hid 42 that throws
                    // marks the row Failed with TaskId "42", so the next SubmitAsync for this page
                    // takes the orphan-probe branch for 42.
                    NLogHelper.LogError(LogModuleType.General,
                        "【AiBeautify】Submit exception pl=" + request.PlayListUuid + " page=" + request.PageUuid, ex);
                    Raise(request, 0, AiBeautifyTaskProgressKind.Failed, -999);
                    // 异常后行标 Failed 并保留 TaskId，下次提交时先探云端状态接管。
                    if (wroteRunning)
                    {
                        UpsertStatus(request.PlayListUuid, request.PageUuid,
                            BeautifyStatus.Failed, _activeHistoryId?.ToString(), null, AiNotifyState.Failed);
                    }
                }
                finally
                {
                    // Released before the active pointer is cleared, so another caller may acquire
                    // the slot while IsRunningInProcess still reports this page for a moment.
                    _slot.Release();
                    // The pointer is cleared only if it still refers to this run's source. A newer
                    // operation that has already registered keeps its state. _cancelLocalHandled
                    // is left as is until the next registration resets it.
                    lock (_ctsGate)
                    {
                        if (ReferenceEquals(_activeCts, linked))
                        {
                            _activeCts = null;
                            _activePlayListUuid = null;
                            _activePageUuid = null;
                            _activeHistoryId = null;
                            _activePrevRow = null;
                        }
                    }

                    NLogHelper.LogDebug(LogModuleType.General,
                        "【AiBeautify】Submit finally released slot pl=" + request.PlayListUuid + " page=" + request.PageUuid);
                }
            }
            finally
            {
                // The source is disposed when the method ends, after the inner finally has dropped
                // the reference to it.
                linked?.Dispose();
            }
        }

        /// <inheritdoc />
        public async Task<bool> ResumeByTaskIdAsync(
            string playListUuid,
            string pageUuid,
            CancellationToken cancellationToken = default)
        {
            // Returns false without raising any event. Callers only learn about the rejection from
            // the return value.
            if (string.IsNullOrWhiteSpace(playListUuid) ||
                string.IsNullOrWhiteSpace(pageUuid))
            {
                NLogHelper.LogInfo(LogModuleType.General,
                    "【AiBeautify】Resume rejected: empty uuid pl=" + playListUuid +
                    " page=" + pageUuid);
                return false;
            }

            // Only Running and Downloading rows describe a cloud task that can be resumed. A
            // missing row or any other state is skipped unchanged.
            var row = _repo.Get(playListUuid, pageUuid);
            if (row == null ||
                (row.BeautifyStatus != BeautifyStatus.Running && row.BeautifyStatus != BeautifyStatus.Downloading))
            {
                NLogHelper.LogInfo(LogModuleType.General,
                    $"【AiBeautify】Resume skipped: no running row pl={playListUuid} page={pageUuid} " +
                    $"status={row?.BeautifyStatus}");
                return false;
            }

            // A row that claims to be running but has no usable positive id can never be resumed,
            // so it is deleted back to the unbeautified state.
            if (!long.TryParse(row.TaskId, out long historyId) || historyId <= 0)
            {
                NLogHelper.LogWarn(LogModuleType.General,
                    $"【AiBeautify】Resume delete: invalid TaskId pl={playListUuid} page={pageUuid} taskId={row.TaskId}");
                DeletePageRowToFirstPaint(playListUuid, pageUuid);
                return false;
            }

            // A busy slot is inspected under the lock: if this executor is already running the
            // same page, resuming counts as done and returns true, so callers do not report a
            // failure for their own task.
            if (!_slot.TryAcquire())
            {
                // 同页任务已在本进程跑：不重复拉起
                lock (_ctsGate)
                {
                    if (_activeCts != null &&
                        string.Equals(_activePlayListUuid, playListUuid, StringComparison.Ordinal) &&
                        string.Equals(_activePageUuid, pageUuid, StringComparison.Ordinal))
                    {
                        NLogHelper.LogInfo(LogModuleType.General,
                            $"【AiBeautify】Resume skip: same task still running in-process pl={playListUuid} page={pageUuid} hid={historyId}");
                        return true;
                    }
                }

                // The slot is held by a different page or a different AI core, so a Failed event
                // with 60012 is raised and the row stays untouched for a later attempt.
                NLogHelper.LogInfo(LogModuleType.General,
                    $"【AiBeautify】Resume rejected: slot busy pl={playListUuid} page={pageUuid} hid={historyId}");
                Raise(new AiBeautifyTaskProgressEvent
                {
                    PlayListUuid = playListUuid,
                    PageUuid = pageUuid,
                    StepIndex = 0,
                    Kind = AiBeautifyTaskProgressKind.Failed,
                    ErrorCode = 60012
                });
                return false;
            }

            NLogHelper.LogInfo(LogModuleType.General,
                $"【AiBeautify】Resume start pl={playListUuid} page={pageUuid} hid={historyId} status={row.BeautifyStatus}");

            // Linked source so that CancelAsync can stop the resumed wait as well.
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            try
            {
                // The history id is known from the row, so it is published immediately. A null
                // prevRow means a cancel of a resumed task deletes the row instead of restoring an
                // earlier Ready version.
                lock (_ctsGate)
                {
                    _activeCts?.Dispose();
                    _activeCts = linked;
                    _activePlayListUuid = playListUuid;
                    _activePageUuid = pageUuid;
                    _activeHistoryId = historyId;
                    _activePrevRow = null;
                    _cancelLocalHandled = false;
                }

                // Only written to the debug log in the finally block.
                bool accepted = false;
                try
                {
                    // Step 1 puts the progress display straight into the cloud-processing phase,
                    // skipping the submit step.
                    Raise(new AiBeautifyTaskProgressEvent
                    {
                        PlayListUuid = playListUuid,
                        PageUuid = pageUuid,
                        StepIndex = 1,
                        Kind = AiBeautifyTaskProgressKind.Running
                    });

                    // Downloading 态下先查 GetHistory：已有 resultData 直接 localize，省掉长轮询
                    if (row.BeautifyStatus == BeautifyStatus.Downloading
                        && await TryLocalizeFromHistoryStatusAsync(
                                playListUuid, pageUuid, historyId, linked.Token).ConfigureAwait(false))
                    {
                        // True here means the cloud state was handled (Ready, localization failure
                        // or cloud failure recorded), not necessarily that the page is Ready.
                        accepted = true;
                        return true;
                    }

                    // A Downloading row whose history has no result yet, or whose probe failed,
                    // falls back to the full wait below.
                    if (row.BeautifyStatus == BeautifyStatus.Downloading)
                    {
                        NLogHelper.LogInfo(LogModuleType.General,
                            $"【AiBeautify】Resume Downloading → HistoryWait hid={historyId}");
                    }

                    // Running rows always take this path, and it records the outcome itself.
                    await WaitThenLocalizeAndRaiseReadyAsync(
                            playListUuid, pageUuid, historyId, linked.Token)
                        .ConfigureAwait(false);
                    accepted = true;
                    return true;
                }
                catch (OperationCanceledException)
                {
                    // Unlike SubmitAsync, a cancelled resume always deletes the row rather than
                    // reverting, because no earlier version was captured.
                    NLogHelper.LogInfo(LogModuleType.General,
                        $"【AiBeautify】Resume cancelled pl={playListUuid} page={pageUuid} hid={historyId}");
                    Raise(new AiBeautifyTaskProgressEvent
                    {
                        PlayListUuid = playListUuid,
                        PageUuid = pageUuid,
                        StepIndex = 0,
                        Kind = AiBeautifyTaskProgressKind.Cancelled
                    });
                    DeletePageRowToFirstPaint(playListUuid, pageUuid);
                    return false;
                }
                catch (Exception ex)
                {
                    // A resume that throws leaves an unusable row, so the row is deleted before
                    // Failed -999 is raised.
                    NLogHelper.LogError(LogModuleType.General,
                        $"【AiBeautify】Resume exception pl={playListUuid} page={pageUuid} hid={historyId}", ex);
                    // Resume 异常 → 删残废行
                    DeletePageRowToFirstPaint(playListUuid, pageUuid);
                    Raise(new AiBeautifyTaskProgressEvent
                    {
                        PlayListUuid = playListUuid,
                        PageUuid = pageUuid,
                        StepIndex = 0,
                        Kind = AiBeautifyTaskProgressKind.Failed,
                        ErrorCode = -999
                    });
                    return false;
                }
                finally
                {
                    // Same ordering as in SubmitAsync. _activePrevRow needs no reset here because
                    // registration already set it to null.
                    _slot.Release();
                    lock (_ctsGate)
                    {
                        if (ReferenceEquals(_activeCts, linked))
                        {
                            _activeCts = null;
                            _activePlayListUuid = null;
                            _activePageUuid = null;
                            _activeHistoryId = null;
                        }
                    }

                    NLogHelper.LogDebug(LogModuleType.General,
                        $"【AiBeautify】Resume finally released slot pl={playListUuid} page={pageUuid} accepted={accepted}");
                }
            }
            finally
            {
                linked?.Dispose();
            }
        }

        /// <inheritdoc />
        public async Task ResumePersistedAfterLoginAsync(CancellationToken cancellationToken = default)
        {
            // Each persisted running row is handled in turn. One row's status probe and
            // localization finish before the next row starts.
            var rows = _repo.ListPersistedRunningBeautify();
            if (rows.Count == 0)
            {
                NLogHelper.LogDebug(LogModuleType.General, "【AiBeautify】StartupResume: no persisted running rows");
                return;
            }

            NLogHelper.LogInfo(LogModuleType.General,
                $"【AiBeautify】StartupResume: begin rows={rows.Count}");

            foreach (var row in rows)
            {
                // Cancellation is checked before each row, and the OperationCanceledException
                // handler below rethrows, so a cancel stops the whole pass.
                cancellationToken.ThrowIfCancellationRequested();
                try
                {
                    // Rows without a usable positive id are deleted and the pass continues with
                    // the next row.
                    if (!long.TryParse(row.TaskId, out long historyId) || historyId <= 0)
                    {
                        NLogHelper.LogWarn(LogModuleType.General,
                            $"【AiBeautify】StartupResume delete: invalid TaskId pl={row.PlayListUuid} " +
                            $"page={row.PageUuid} taskId={row.TaskId}");
                        DeletePageRowToFirstPaint(row.PlayListUuid, row.PageUuid);
                        continue;
                    }

                    // 先探任务状态：
                    //  - 云端已成功 → 直接本地化
                    //  - 401 / 探测失败 → 保留行
                    //  - 其余 → 走 Resume 路径
                    var (statusRec, statusErr) =
                        await _gateway.GetHistoryStatusAsync(historyId, cancellationToken).ConfigureAwait(false);

                    // A 401 keeps the row exactly as persisted, so a later pass can probe it
                    // again.
                    if (statusErr != null && statusErr.Code == 401)
                    {
                        NLogHelper.LogInfo(LogModuleType.General,
                            $"【AiBeautify】StartupResume: unauthorized, keep row pl={row.PlayListUuid} page={row.PageUuid} hid={historyId}");
                        continue;
                    }

                    // A probe error without a record also keeps the row. An error that still comes
                    // with a record falls through to the checks below.
                    if (statusErr != null && statusRec == null)
                    {
                        NLogHelper.LogInfo(LogModuleType.General,
                            $"【AiBeautify】StartupResume: probe failed ({statusErr.Code}), keep row pl={row.PlayListUuid} page={row.PageUuid} hid={historyId}");
                        continue;
                    }

                    // Cloud success with data skips the wait. This branch needs the slot itself
                    // because it does not go through ResumeByTaskIdAsync.
                    if (statusRec != null && statusRec.Status == 5 && !string.IsNullOrWhiteSpace(statusRec.ResultData))
                    {
                        if (!_slot.TryAcquire())
                        {
                            // Busy slot: the row stays as persisted and this pass moves on.
                            NLogHelper.LogInfo(LogModuleType.General,
                                $"【AiBeautify】StartupResume: slot busy, keep row pl={row.PlayListUuid} page={row.PageUuid}");
                            continue;
                        }

                        try
                        {
                            NLogHelper.LogInfo(LogModuleType.General,
                                $"【AiBeautify】StartupResume: cloud success, localizing pl={row.PlayListUuid} page={row.PageUuid} hid={historyId}");
                            // 进度订阅可能未挂，但事件已 Raise，框架状态由 Localize 内 Upsert 收口
                            var startupLocalizeCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                            // Registers the localization as the active operation so CancelAsync
                            // and IsRunningInProcess can see it. The cancel snapshot is null, so a
                            // cancel here deletes the row.
                            lock (_ctsGate)
                            {
                                _activeCts?.Dispose();
                                _activeCts = startupLocalizeCts;
                                _activePlayListUuid = row.PlayListUuid;
                                _activePageUuid = row.PageUuid;
                                _activeHistoryId = historyId;
                                _activePrevRow = null;
                                _cancelLocalHandled = false;
                            }
                            // 已拿到 resultData：立即标记 Downloading + InProgress，
                            // 下载过程中 UI 即显示「美化中」；完成再 Ready。
                            UpsertStatus(row.PlayListUuid, row.PageUuid,
                                BeautifyStatus.Downloading,
                                taskId: historyId.ToString(),
                                canRevert: null,
                                notify: AiNotifyState.InProgress);
                            // On failure LocalizeResultAsync has already recorded the failure
                            // status, so only success needs the Ready upsert.
                            if (await LocalizeResultAsync(
                                    row.PlayListUuid, row.PageUuid, statusRec, historyId, startupLocalizeCts.Token)
                                .ConfigureAwait(false))
                            {
                                UpsertStatus(row.PlayListUuid, row.PageUuid,
                                    BeautifyStatus.Ready,
                                    taskId: historyId.ToString(),
                                    canRevert: 1,
                                    notify: AiNotifyState.Ready);
                                NLogHelper.LogInfo(LogModuleType.General,
                                    $"【AiBeautify】StartupResume: Ready(adopted) pl={row.PlayListUuid} page={row.PageUuid} hid={historyId}");
                                Raise(new AiBeautifyTaskProgressEvent
                                {
                                    PlayListUuid = row.PlayListUuid,
                                    PageUuid = row.PageUuid,
                                    StepIndex = AiCommonStepProgress.ApplyStepIndex(4, 4),
                                    Kind = AiBeautifyTaskProgressKind.Ready
                                });
                            }
                        }
                        finally
                        {
                            // The pointer is cleared when it is empty or still carries this row's
                            // history id. Only the source taken from it is disposed, so a source
                            // that a later registration already replaced is not disposed here.
                            CancellationTokenSource? disposeCts = null;
                            lock (_ctsGate)
                            {
                                if (_activeCts == null || _activeHistoryId == historyId)
                                {
                                    disposeCts = _activeCts;
                                    _activeCts = null;
                                    _activePlayListUuid = null;
                                    _activePageUuid = null;
                                    _activeHistoryId = null;
                                }
                            }

                            disposeCts?.Dispose();
                            // The slot is released after the pointer cleanup, even when
                            // localization threw.
                            _slot.Release();
                        }

                        continue;
                    }

                    // Any other cloud state, including a probe that returned no record and no
                    // error, is handed to ResumeByTaskIdAsync. That method acquires its own slot,
                    // and its boolean result is ignored here.
                    NLogHelper.LogInfo(LogModuleType.General,
                        $"【AiBeautify】StartupResume: resuming pl={row.PlayListUuid} page={row.PageUuid} " +
                        $"hid={historyId} cloudStatus={statusRec?.Status}");
                    await ResumeByTaskIdAsync(row.PlayListUuid, row.PageUuid, cancellationToken)
                        .ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    NLogHelper.LogInfo(LogModuleType.General,
                        "【AiBeautify】StartupResume cancelled pl=" + row.PlayListUuid + " page=" + row.PageUuid);
                    throw;
                }
                catch (System.Data.DataException dbEx)
                {
                    // Database and store errors affect only the current row: they are logged as
                    // warnings and the loop continues. Any other exception type leaves the loop
                    // and propagates to the caller.
                    NLogHelper.LogWarn(LogModuleType.General,
                        $"【AiBeautify】StartupResume row db-failed pl={row.PlayListUuid} page={row.PageUuid}: {dbEx.Message}");
                }
                catch (InvalidOperationException invEx)
                {
                    NLogHelper.LogWarn(LogModuleType.General,
                        $"【AiBeautify】StartupResume row store-failed pl={row.PlayListUuid} page={row.PageUuid}: {invEx.Message}");
                }
            }

            NLogHelper.LogInfo(LogModuleType.General, "【AiBeautify】StartupResume: end");
        }

        /// <summary>进度条「重试拉取本地资源」：本地化失败的行。
        /// 沿用行内 TaskId 从 GetHistory 取 resultData 重跑 Localize，不重提交；
        /// 成功则回 Ready，失败落回 LocalizeFailed 保持可再重试。
        /// 行已删/非 LocalizeFailed 返回 false；TaskId 无效时删行并返回 false。</summary>
        public async Task<bool> RetryLocalizeAsync(
            string playListUuid,
            string pageUuid,
            CancellationToken cancellationToken = default)
        {
            // Returns false without raising anything, as ResumeByTaskIdAsync does for blank ids.
            if (string.IsNullOrWhiteSpace(playListUuid) ||
                string.IsNullOrWhiteSpace(pageUuid))
            {
                NLogHelper.LogInfo(LogModuleType.General,
                    "【AiBeautify】RetryLocalize rejected: empty uuid pl=" + playListUuid +
                    " page=" + pageUuid);
                return false;
            }

            // Only LocalizeFailed rows are retried. FontMissing and Failed rows from a failed
            // localization are not eligible here.
            var row = _repo.Get(playListUuid, pageUuid);
            if (row == null || row.BeautifyStatus != BeautifyStatus.LocalizeFailed)
            {
                NLogHelper.LogInfo(LogModuleType.General,
                    $"【AiBeautify】RetryLocalize skipped: status={row?.BeautifyStatus} pl={playListUuid} page={pageUuid}");
                return false;
            }

            // An unusable id cannot be used to fetch the history again, so the row is deleted.
            if (!long.TryParse(row.TaskId, out long historyId) || historyId <= 0)
            {
                NLogHelper.LogWarn(LogModuleType.General,
                    "【AiBeautify】RetryLocalize delete: invalid TaskId pl=" + playListUuid + " page=" + pageUuid);
                DeletePageRowToFirstPaint(playListUuid, pageUuid);
                return false;
            }

            // Unlike resume, a busy slot is reported even when the same page is already running in
            // this process.
            if (!_slot.TryAcquire())
            {
                NLogHelper.LogInfo(LogModuleType.General,
                    "【AiBeautify】RetryLocalize rejected: slot busy pl=" + playListUuid + " page=" + pageUuid);
                Raise(new AiBeautifyTaskProgressEvent
                {
                    PlayListUuid = playListUuid,
                    PageUuid = pageUuid,
                    StepIndex = 0,
                    Kind = AiBeautifyTaskProgressKind.Failed,
                    ErrorCode = 60012
                });
                return false;
            }

            NLogHelper.LogInfo(LogModuleType.General,
                $"【AiBeautify】RetryLocalize start pl={playListUuid} page={pageUuid} hid={historyId}");

            using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            try
            {
                // A null snapshot means a cancel during the retry would delete the row rather than
                // restore it.
                lock (_ctsGate)
                {
                    _activeCts?.Dispose();
                    _activeCts = linked;
                    _activePlayListUuid = playListUuid;
                    _activePageUuid = pageUuid;
                    _activeHistoryId = historyId;
                    _activePrevRow = null;
                    _cancelLocalHandled = false;
                }

                bool accepted = false;
                try
                {
                    // LocalizeFailed→Downloading：进度条重出 Downloading 界面
                    UpsertStatus(playListUuid, pageUuid,
                        BeautifyStatus.Downloading,
                        taskId: historyId.ToString(),
                        canRevert: null);
                    // Raised directly because UpsertStatus does not raise progress events. The
                    // subtitle key matches the one LocalizeResultAsync sends.
                    Raise(new AiBeautifyTaskProgressEvent
                    {
                        PlayListUuid = playListUuid,
                        PageUuid = pageUuid,
                        Kind = AiBeautifyTaskProgressKind.Downloading,
                        DownloadPercent = 0,
                        Subtitle = "AiBeautify_Overlay_Downloading"
                    });

                    // 从 history 重新取 resultData 重跑本地化
                    if (await TryLocalizeFromHistoryStatusAsync(
                            playListUuid, pageUuid, historyId, linked.Token).ConfigureAwait(false))
                    {
                        // True also covers a cloud-side failure (status 6) and a localization that
                        // failed again, since TryLocalizeFromHistoryStatusAsync has already
                        // recorded those outcomes.
                        accepted = true;
                        return true;
                    }

                    // Reached when the history could not be fetched or has no successful result
                    // yet. The row goes back to LocalizeFailed with the same TaskId so the user
                    // can retry again.
                    NLogHelper.LogInfo(LogModuleType.General,
                        $"【AiBeautify】RetryLocalize GetHistory miss ResultData hid={historyId}");
                    // 再失败则落回 LocalizeFailed，复用已有 TaskId
                    UpsertStatus(playListUuid, pageUuid, BeautifyStatus.LocalizeFailed, historyId.ToString(),
                        null, AiNotifyState.Failed);
                    RaiseLocalizeFailed(playListUuid, pageUuid, -997);
                    return false;
                }
                catch (OperationCanceledException)
                {
                    // Only a Cancelled event is raised. The row is not rewritten here, so it keeps
                    // the status of the last upsert made during the retry.
                    NLogHelper.LogInfo(LogModuleType.General,
                        "【AiBeautify】RetryLocalize cancelled pl=" + playListUuid + " page=" + pageUuid);
                    Raise(new AiBeautifyTaskProgressEvent
                    {
                        PlayListUuid = playListUuid,
                        PageUuid = pageUuid,
                        Kind = AiBeautifyTaskProgressKind.Cancelled
                    });
                    return false;
                }
                catch (Exception ex)
                {
                    // Every other exception lands in the same retryable state as a missing result,
                    // with code -997.
                    NLogHelper.LogError(LogModuleType.General,
                        "【AiBeautify】RetryLocalize exception pl=" + playListUuid + " page=" + pageUuid, ex);
                    // 再失败则落回 LocalizeFailed，复用已有 TaskId
                    UpsertStatus(playListUuid, pageUuid, BeautifyStatus.LocalizeFailed, historyId.ToString(),
                        null, AiNotifyState.Failed);
                    RaiseLocalizeFailed(playListUuid, pageUuid, -997);
                    return false;
                }
                finally
                {
                    _slot.Release();
                    lock (_ctsGate)
                    {
                        if (ReferenceEquals(_activeCts, linked))
                        {
                            _activeCts = null;
                            _activePlayListUuid = null;
                            _activePageUuid = null;
                            _activeHistoryId = null;
                        }
                    }

                    NLogHelper.LogDebug(LogModuleType.General,
                        $"【AiBeautify】RetryLocalize finally pl={playListUuid} page={pageUuid} accepted={accepted}");
                }
            }
            finally
            {
                linked?.Dispose();
            }
        }

        /// <summary>等待到终态后拉起本地化，成功则 Upsert Ready + Progress.Ready（供 Submit / ResumeByTaskId 共用）。</summary>
        private async Task WaitThenLocalizeAndRaiseReadyAsync(
            string playListUuid,
            string pageUuid,
            long historyId,
            CancellationToken cancellationToken)
        {
            // The waiter forwards each intermediate step through RaiseStepProgress and returns
            // once the task reaches a terminal state. The token lets a cancel end the wait with
            // OperationCanceledException, which the calling entry point handles.
            var waitResult = await _waiter.WaitAsync(
                    historyId,
                    step => RaiseStepProgress(playListUuid, pageUuid, historyId, step),
                    cancellationToken)
                .ConfigureAwait(false);

            // Success needs a record, which LocalizeResultAsync consumes for ResultData.
            if (waitResult.IsSuccess && waitResult.Record != null)
            {
                NLogHelper.LogInfo(LogModuleType.General,
                    $"【AiBeautify】Wait success hid={historyId}, start localize");
                // No else branch: a failed localization has already written its status and raised
                // Failed.
                if (await LocalizeResultAsync(
                        playListUuid, pageUuid, waitResult.Record, historyId, cancellationToken)
                    .ConfigureAwait(false))
                {
                    UpsertStatus(playListUuid, pageUuid,
                        BeautifyStatus.Ready,
                        taskId: historyId.ToString(),
                        canRevert: 1,
                        notify: AiNotifyState.Ready);
                    NLogHelper.LogInfo(LogModuleType.General,
                        $"【AiBeautify】Ready pl={playListUuid} page={pageUuid} hid={historyId}");
                    Raise(new AiBeautifyTaskProgressEvent
                    {
                        PlayListUuid = playListUuid,
                        PageUuid = pageUuid,
                        StepIndex = AiCommonStepProgress.ApplyStepIndex(4, 4),
                        Kind = AiBeautifyTaskProgressKind.Ready
                    });
                }

                return;
            }

            // The code is chosen by precedence: the waiter's error code, then the record's own
            // error code, then -999. For example, no waiter error and a record with ErrorCode
            // 60009 gives 60009.
            int code = waitResult.Error?.Code
                       ?? waitResult.Record?.ErrorCode
                       ?? -999;

            NLogHelper.LogInfo(LogModuleType.General,
                $"【AiBeautify】Wait failed hid={historyId} code={code} " +
                $"pl={playListUuid} page={pageUuid}");

            // 服务端提示版本过低 → 停止云任务并回滚本地行
            if (code == 60009)
            {
                // Version too low: the cloud task is deleted and the row is reverted or deleted
                // through the cancel cleanup, instead of being left Failed.
                await StopOnVersionTooLowAsync(playListUuid, pageUuid, historyId)
                    .ConfigureAwait(false);
            }
            else
            {
            // Every other failure keeps the TaskId, so a later SubmitAsync probes this task before
            // submitting anew.
            UpsertStatus(playListUuid, pageUuid,
                BeautifyStatus.Failed,
                taskId: historyId.ToString(),
                canRevert: null,
                notify: AiNotifyState.Failed);
            }

            // Both branches raise Failed with the chosen code, so subscribers see 60009 as a
            // failure even though the row is reverted like a cancel.
            Raise(new AiBeautifyTaskProgressEvent
            {
                PlayListUuid = playListUuid,
                PageUuid = pageUuid,
                StepIndex = 0,
                Kind = AiBeautifyTaskProgressKind.Failed,
                ErrorCode = code
            });
        }

        /// <summary>查询云端任务：已成功则本地化，已失败则落库失败并通知；已处理返回 true，未就绪返回 false。</summary>
        private async Task<bool> TryLocalizeFromHistoryStatusAsync(
            string playListUuid,
            string pageUuid,
            long historyId,
            CancellationToken cancellationToken)
        {
            // A single status request with no polling. Callers fall back to waiting or to
            // LocalizeFailed when this returns false.
            var (record, err) = await _gateway.GetHistoryStatusAsync(historyId, cancellationToken)
                .ConfigureAwait(false);

            // No record means "not handled": the caller decides what to do, and the row is not
            // changed here.
            if (record == null)
            {
                NLogHelper.LogInfo(LogModuleType.General,
                    $"【AiBeautify】Resume GetHistory miss hid={historyId} code={err?.Code}");
                return false;
            }

            // Status 6 is handled as a cloud-side failure and always returns true.
            if (record.Status == 6)
            {
                // The precedence here is the record's code first, then the request error, then
                // -999, the reverse order of the wait path's first two sources.
                int failCode = record.ErrorCode ?? err?.Code ?? -999;
                NLogHelper.LogInfo(LogModuleType.General,
                    $"【AiBeautify】Resume history Failed hid={historyId} code={failCode}");
                // 版本过低：与等待路径一致，停止云任务并回滚本地行
                if (failCode == 60009)
                {
                    await StopOnVersionTooLowAsync(playListUuid, pageUuid, historyId)
                        .ConfigureAwait(false);
                }
                else
                {
                UpsertStatus(playListUuid, pageUuid,
                    BeautifyStatus.Failed,
                    taskId: historyId.ToString(),
                    canRevert: null,
                    notify: AiNotifyState.Failed);
                }
                Raise(new AiBeautifyTaskProgressEvent
                {
                    PlayListUuid = playListUuid,
                    PageUuid = pageUuid,
                    StepIndex = 0,
                    Kind = AiBeautifyTaskProgressKind.Failed,
                    ErrorCode = failCode
                });
                return true;
            }

            // Still running, or success without data, counts as not ready.
            if (record.Status != 5 || string.IsNullOrWhiteSpace(record.ResultData))
            {
                return false;
            }

            NLogHelper.LogInfo(LogModuleType.General,
                $"【AiBeautify】Resume history already success → Localize hid={historyId}");
            // On failure LocalizeResultAsync has already written the failure state, so only
            // success needs the Ready write.
            if (await LocalizeResultAsync(
                    playListUuid, pageUuid, record, historyId, cancellationToken).ConfigureAwait(false))
            {
                UpsertStatus(playListUuid, pageUuid,
                    BeautifyStatus.Ready,
                    taskId: historyId.ToString(),
                    canRevert: 1,
                    notify: AiNotifyState.Ready);
                Raise(new AiBeautifyTaskProgressEvent
                {
                    PlayListUuid = playListUuid,
                    PageUuid = pageUuid,
                    StepIndex = AiCommonStepProgress.ApplyStepIndex(4, 4),
                    Kind = AiBeautifyTaskProgressKind.Ready
                });
            }

            // True even when localization failed, because the failure has been fully recorded and
            // reported.
            return true;
        }

        /// <summary>删除行、内存缓存与页面资产目录，回到未美化状态；
        /// 调用方负责 Raise。</summary>
        private void DeletePageRowToFirstPaint(string playListUuid, string pageUuid)
        {
            // Row, cache and asset directory are removed in that order, and only then are
            // listeners told to refresh.
            _repo.Delete(playListUuid, pageUuid);
            _cache.Remove(playListUuid, pageUuid);
            _assets.DeletePageDir(playListUuid, pageUuid);
            NLogHelper.LogInfo(LogModuleType.General,
                "【AiBeautify】Deleted page row to first-paint pl=" + playListUuid + " page=" + pageUuid);
            BroadcastStatusFeed(playListUuid, pageUuid, "DeleteRowToFirstPaint");
        }

        /// <summary>服务端返回 60009（版本过低）：尽力删除云端任务，
        /// 再按取消路径回滚或删行。</summary>
        private async Task StopOnVersionTooLowAsync(string playListUuid, string pageUuid, long historyId)
        {
            // Called from the wait path and from the history probe whenever the effective error
            // code is 60009.
            NLogHelper.LogWarn(LogModuleType.General,
                $"【AiBeautify】60009 版本过低，停止云任务 hid={historyId} pl={playListUuid} page={pageUuid}");
            try
            {
                // Deletion uses no token, so a cancelled operation cannot stop it, and a failure
                // is only logged.
                await _gateway.DeleteHistoryAsync(historyId, CancellationToken.None)
                    .ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                NLogHelper.LogError(LogModuleType.General,
                    $"【AiBeautify】60009 DeleteHistory failed hid={historyId}", ex);
            }

            // Reuses the cancel cleanup. It only acts when this page is still the active one and
            // no cleanup has run yet, and it restores a Ready snapshot or deletes the row.
            RestoreOrDeleteOnCancel(playListUuid, pageUuid);
        }

        /// <summary>
        /// 取消后清理 / 回滚：prevRow 为 Ready 时把行恢复为 Ready 原状；
        /// 否则（提交阶段取消、无旧版本）删行当没发生过。
        /// </summary>
        private void RestoreOrDeleteOnCancel(string playListUuid, string pageUuid)
        {
            AiBeautifyPageEntity? prevRow;
            long? historyId;
            // The flag check, the page match and taking the snapshot happen under one lock, so of
            // two racing callers (CancelAsync and the cancelled SubmitAsync) exactly one proceeds.
            lock (_ctsGate)
            {
                if (_cancelLocalHandled)
                {
                    NLogHelper.LogInfo(LogModuleType.General,
                        "【AiBeautify】Cancel local cleanup already handled, skip pl=" + playListUuid +
                        " page=" + pageUuid);
                    return;
                }

                // The page no longer matches the active pointer, for example after the operation's
                // finally cleared it. In that case the row is left untouched.
                if (!string.Equals(_activePlayListUuid, playListUuid, StringComparison.Ordinal) ||
                    !string.Equals(_activePageUuid, pageUuid, StringComparison.Ordinal))
                {
                    // 活跃任务已被切走：不回滚/删除当前行，避免误伤他任务行
                    NLogHelper.LogInfo(LogModuleType.General,
                        $"【AiBeautify】Cancel cleanup skipped: active pointer moved on " +
                        $"pl={playListUuid} page={pageUuid} activePl={_activePlayListUuid} activePage={_activePageUuid}");
                    return;
                }

                // 消费本地清理权：后到的调用直接跳过，避免二次 Restore
                _cancelLocalHandled = true;
                prevRow = _activePrevRow;
                _activePrevRow = null;
                // The active history id is passed into the restore. It may be null when the cancel
                // hit before the submit was accepted.
                historyId = _activeHistoryId;
            }

            // Only a Ready snapshot is restored. Running, Failed or missing snapshots fall to the
            // delete below.
            if (prevRow != null && prevRow.BeautifyStatus == BeautifyStatus.Ready)
            {
                // 恢复为取消前的 Ready 状态
                int changed = _repo.RestoreCancelledToReady(
                    playListUuid, pageUuid, historyId?.ToString(), prevRow.CanRevertToOriginal);
                if (changed > 0)
                {
                    // The cache is refreshed from the database copy rather than from the snapshot,
                    // so columns the restore kept from the database are mirrored as stored.
                    var restored = _repo.Get(playListUuid, pageUuid);
                    if (restored != null)
                    {
                        _cache.Put(AiBeautifyPageMemoryCache.FromEntity(restored));
                    }

                    NLogHelper.LogInfo(LogModuleType.General,
                        $"【AiBeautify】Cancel restored prev Ready row (conditional, md5 kept from db) pl={playListUuid} page={pageUuid} hid={historyId} canRevert={prevRow.CanRevertToOriginal} rows={changed}");
                }
                else
                {
                    NLogHelper.LogInfo(LogModuleType.General,
                        $"【AiBeautify】Cancel restore no-op (row gone/changed) pl={playListUuid} page={pageUuid} hid={historyId}");
                }

                // Listeners are notified whether or not a row was changed.
                BroadcastStatusFeed(playListUuid, pageUuid, "CancelRestorePrevReady");
                return;
            }

            // 无旧版本可回滚 → 删行
            DeletePageRowToFirstPaint(playListUuid, pageUuid);
        }

        /// <summary>
        /// 将云端 <c>ResultData</c> 写盘 → 下载全部资源 → 原子提交。
        /// 成功返回 true；任一步失败则落库失败态 + RaiseLocalizeFailed 返回 false。
        /// </summary>
        private async Task<bool> LocalizeResultAsync(
            string playListUuid,
            string pageUuid,
            AiCommonHistoryRecord record,
            long historyId,
            CancellationToken cancellationToken)
        {
            // Every failure branch below writes a status, raises Failed with its code and returns
            // false, so callers only need to handle the success case.
            string? resultData = record.ResultData;
            if (string.IsNullOrWhiteSpace(resultData))
            {
                NLogHelper.LogInfo(LogModuleType.General,
                    $"【AiBeautify】Localize fail: empty resultData hid={historyId}");
                UpsertStatus(playListUuid, pageUuid,
                    BeautifyStatus.LocalizeFailed, historyId.ToString(), null, AiNotifyState.Failed);
                RaiseLocalizeFailed(playListUuid, pageUuid, -997);
                return false;
            }

            try
            {
                // The raw result is saved before it is parsed, so the file exists even when
                // parsing fails below.
                _assets.WriteResultJson(playListUuid, pageUuid, resultData);
                NLogHelper.LogDebug(LogModuleType.General,
                    $"【AiBeautify】Wrote result.json hid={historyId} bytes={resultData.Length}");
            }
            catch (Exception ex)
            {
                NLogHelper.LogError(LogModuleType.General,
                    $"【AiBeautify】WriteResultJson failed hid={historyId}", ex);
                UpsertStatus(playListUuid, pageUuid,
                    BeautifyStatus.LocalizeFailed, historyId.ToString(), null, AiNotifyState.Failed);
                RaiseLocalizeFailed(playListUuid, pageUuid, -997);
                return false;
            }

            // A null parse result counts as a localization failure with the same retryable status
            // and -997 code as the other local errors.
            var payload = AiBeautifyResultDataParser.TryParse(resultData);
            if (payload == null)
            {
                NLogHelper.LogInfo(LogModuleType.General,
                    $"【AiBeautify】Localize fail: parse resultData hid={historyId}");
                UpsertStatus(playListUuid, pageUuid,
                    BeautifyStatus.LocalizeFailed, historyId.ToString(), null, AiNotifyState.Failed);
                RaiseLocalizeFailed(playListUuid, pageUuid, -997);
                return false;
            }

            NLogHelper.LogInfo(LogModuleType.General,
                $"【AiBeautify】Localize start hid={historyId} " +
                $"fonts={payload.Fonts.Count} layers={payload.Layers.Count}");

            // notify null keeps the row's current notification state while downloading.
            UpsertStatus(playListUuid, pageUuid,
                BeautifyStatus.Downloading, historyId.ToString(), null, null);

            Raise(new AiBeautifyTaskProgressEvent
            {
                PlayListUuid = playListUuid,
                PageUuid = pageUuid,
                Kind = AiBeautifyTaskProgressKind.Downloading,
                DownloadPercent = 0,
                Subtitle = "AiBeautify_Overlay_Downloading"
            });

            // Progress<T> captures the current synchronization context at construction and posts
            // each report to it, or to the thread pool when there is none. Each reported
            // percentage becomes a Downloading event.
            var progress = new Progress<int>(pct =>
            {
                NLogHelper.LogDebug(LogModuleType.General,
                    $"【AiBeautify】Localize progress hid={historyId} pct={pct}");
                Raise(new AiBeautifyTaskProgressEvent
                {
                    PlayListUuid = playListUuid,
                    PageUuid = pageUuid,
                    Kind = AiBeautifyTaskProgressKind.Downloading,
                    DownloadPercent = pct
                });
            });

            var localized = await _localizer.LocalizeAsync(
                    playListUuid, pageUuid, payload, progress, cancellationToken)
                .ConfigureAwait(false);

            if (!localized.Success)
            {
                // The localizer's failure kind picks the row state: FontMissing keeps its own
                // state, ImageExpired becomes Failed, and everything else becomes LocalizeFailed,
                // which RetryLocalizeAsync accepts.
                var status = localized.FailKind switch
                {
                    AiBeautifyLocalizeFailKind.FontMissing => BeautifyStatus.FontMissing,
                    AiBeautifyLocalizeFailKind.ImageExpired => BeautifyStatus.Failed,
                    _ => BeautifyStatus.LocalizeFailed
                };
                // The code follows from the state: Failed gives -995, FontMissing gives -996,
                // everything else gives -997. For example, ImageExpired maps to Failed and so
                // reports -995.
                int code = status switch
                {
                    BeautifyStatus.Failed => -995,
                    BeautifyStatus.FontMissing => -996,
                    _ => -997
                };

                NLogHelper.LogInfo(LogModuleType.General,
                    $"【AiBeautify】Localize fail hid={historyId} kind={localized.FailKind} " +
                    $"status={status} code={code}");
                // For ImageExpired the TaskId is cleared to an empty string. long.TryParse then
                // fails on the next SubmitAsync, so the expired task is not probed again and a
                // fresh submit happens.
                UpsertStatus(playListUuid, pageUuid, status,
                    localized.FailKind == AiBeautifyLocalizeFailKind.ImageExpired
                        ? string.Empty
                        : historyId.ToString(), null, AiNotifyState.Failed);
                RaiseLocalizeFailed(playListUuid, pageUuid, code);
                return false;
            }

            try
            {
                // The downloaded files only become the page's assets through this commit. A false
                // return or an exception leaves the row LocalizeFailed and retryable.
                if (!_assets.CommitTempPageDir(playListUuid, pageUuid))
                {
                    NLogHelper.LogInfo(LogModuleType.General,
                        $"【AiBeautify】CommitTempPageDir returned false hid={historyId}");
                    UpsertStatus(playListUuid, pageUuid,
                        BeautifyStatus.LocalizeFailed, historyId.ToString(), null, AiNotifyState.Failed);
                    RaiseLocalizeFailed(playListUuid, pageUuid, -997);
                    return false;
                }

                NLogHelper.LogInfo(LogModuleType.General,
                    $"【AiBeautify】CommitTempPageDir ok hid={historyId} pl={playListUuid} page={pageUuid}");
            }
            catch (Exception ex)
            {
                NLogHelper.LogError(LogModuleType.General,
                    $"【AiBeautify】CommitTempPageDir exception hid={historyId}", ex);
                UpsertStatus(playListUuid, pageUuid,
                    BeautifyStatus.LocalizeFailed, historyId.ToString(), null, AiNotifyState.Failed);
                RaiseLocalizeFailed(playListUuid, pageUuid, -997);
                return false;
            }
            // Callers write Ready and raise the Ready event themselves after a true result.
            return true;
        }

        /// <summary>
        /// No StepIndex is set, so the event carries its default step value.
        /// </summary>
        private void RaiseLocalizeFailed(string playListUuid, string pageUuid, int errorCode)
        {
            Raise(new AiBeautifyTaskProgressEvent
            {
                PlayListUuid = playListUuid,
                PageUuid = pageUuid,
                Kind = AiBeautifyTaskProgressKind.Failed,
                ErrorCode = errorCode
            });
        }

        /// <summary>
        /// Cancel(playListUuid, pageUuid) Best effort：
        /// 1) CTS.Cancel()；2) AiCommonGateway.DeleteHistoryAsync(taskId)（失败仅日志）；
        /// 3) RestoreOrDeleteOnCancel 回滚或删行；4) Raise Cancelled。
        /// </summary>
        public async Task CancelAsync(
            string playListUuid,
            string pageUuid,
            CancellationToken cancellationToken = default)
        {
            // CancelAsync does not hold the slot. It works only through the active pointer, and it
            // raises Cancelled even when no operation for this page is active.
            NLogHelper.LogInfo(LogModuleType.General,
                "【AiBeautify】Cancel start pl=" + playListUuid + " page=" + pageUuid);

            CancellationTokenSource? toCancel = null;
            long? historyId = null;
            // The source and id are copied under the lock, and only when this page is the active
            // one. Otherwise both stay null, and the cleanup below also skips because the page
            // does not match.
            lock (_ctsGate)
            {
                if (string.Equals(_activePlayListUuid, playListUuid, StringComparison.Ordinal) &&
                    string.Equals(_activePageUuid, pageUuid, StringComparison.Ordinal))
                {
                    toCancel = _activeCts;
                    historyId = _activeHistoryId;
                }
            }

            try
            {
                // Cancel is called outside the lock. The owning operation may have disposed the
                // source in the meantime, which ObjectDisposedException reflects and which is only
                // logged.
                toCancel?.Cancel();
            }
            catch (ObjectDisposedException doEx)
            {
                NLogHelper.LogDebug(LogModuleType.General,
                    $"【AiBeautify】Cancel CTS disposed pl={playListUuid} page={pageUuid}: {doEx.Message}");
            }
            catch (Exception cancelEx)
            {
                NLogHelper.LogError(LogModuleType.General,
                    "【AiBeautify】Cancel CTS failed pl=" + playListUuid + " page=" + pageUuid, cancelEx);
            }

            // The cloud task is deleted only when an id was known. A cancel before the submit was
            // accepted leaves that to SubmitAsync's check after acceptance.
            if (historyId is long hid)
            {
                try
                {
                    // Unlike the other deletions, this one uses the caller's token, so a cancelled
                    // caller token ends the deletion and is only logged.
                    await _gateway
                        .DeleteHistoryAsync(hid, cancellationToken)
                        .ConfigureAwait(false);
                    NLogHelper.LogDebug(LogModuleType.General,
                        $"【AiBeautify】Cancel DeleteHistory ok hid={hid}");
                }
                catch (OperationCanceledException)
                {
                    NLogHelper.LogDebug(LogModuleType.General,
                        $"【AiBeautify】Cancel DeleteHistory canceled hid={hid}");
                }
                catch (Exception deleteEx)
                {
                    NLogHelper.LogError(LogModuleType.General,
                        $"【AiBeautify】Cancel DeleteHistory failed hid={hid}", deleteEx);
                }
            }

            // Runs after Cancel(), so the in-flight operation's handler usually finds the cleanup
            // already claimed and skips its own revert.
            RestoreOrDeleteOnCancel(playListUuid, pageUuid);

            NLogHelper.LogInfo(LogModuleType.General,
                $"【AiBeautify】Cancel done pl={playListUuid} page={pageUuid} hid={historyId}");

            // The cancelled operation raises its own Cancelled event too, so subscribers may
            // receive two for one cancel.
            Raise(new AiBeautifyTaskProgressEvent
            {
                PlayListUuid = playListUuid,
                PageUuid = pageUuid,
                StepIndex = 0,
                Kind = AiBeautifyTaskProgressKind.Cancelled
            });
        }

        /// <summary>
        /// 唯一状态写入口：写库、刷新内存缓存并广播状态变更。
        /// <para>
        /// Ready 落地时若 <see cref="AiBeautifyPageEntity.PageImageMd5"/> 非空，
        /// 立即清空并经 <see cref="AiBeautifyAssetStore.ReleasePageImageIfOrphan"/>
        /// 在无其它引用时释放旧参考图。
        /// </para>
        /// </summary>
        private void UpsertStatus(
            string playListUuid,
            string pageUuid,
            BeautifyStatus status,
            string? taskId,
            int? canRevert,
            AiNotifyState? notify = null)
        {
            // Read-modify-write: an existing row keeps every column not set here, and a missing
            // row is created with only the two ids.
            var prior = _repo.Get(playListUuid, pageUuid);
            var row = prior ?? new AiBeautifyPageEntity
            {
                PlayListUuid = playListUuid,
                PageUuid = pageUuid
            };

            row.BeautifyStatus = status;
            // TaskId is always overwritten, so null or empty clears the stored id.
            row.TaskId = taskId;

            // CanRevertToOriginal 仅在显式变更时写（null = 不改，新行默认 0）
            if (canRevert.HasValue)
            {
                // An explicit value always wins. Null keeps the existing value, and a new row
                // starts at 0.
                row.CanRevertToOriginal = canRevert.Value;
            }
            else if (prior == null)
            {
                row.CanRevertToOriginal = 0;
            }

            // Ready：清掉行里的 PageImageMd5
            string? staleMd5 = null;
            // Only a Ready write clears the reference image hash. It is normalized first, for
            // example " AbC1 " becomes "abc1", before being used for the count below.
            if (status == BeautifyStatus.Ready && !string.IsNullOrWhiteSpace(row.PageImageMd5))
            {
                staleMd5 = row.PageImageMd5.Trim().ToLowerInvariant();
                row.PageImageMd5 = null;
            }

            // Null leaves the notification state as stored, or at the entity's default for a new
            // row.
            if (notify.HasValue)
            {
                row.AiNotifyState = notify.Value;
            }

            // The database is written before the cache, so a failing Upsert throws before the
            // cache or the listeners see the new state.
            _repo.Upsert(row);
            _cache.Put(AiBeautifyPageMemoryCache.FromEntity(row));
            NLogHelper.LogDebug(LogModuleType.General,
                $"【AiBeautify】Upsert status={status} pl={playListUuid} page={pageUuid} taskId={taskId} canRevert={row.CanRevertToOriginal} notify={row.AiNotifyState}");

            // The release runs after the Upsert, so the count no longer includes this row's
            // cleared hash.
            if (staleMd5 != null)
            {
                try
                {
                    // The asset store receives the remaining reference count and decides whether
                    // the image file can go.
                    int remaining = _repo.CountByPageImageMd5(staleMd5);
                    _assets.ReleasePageImageIfOrphan(staleMd5, remaining);
                    NLogHelper.LogInfo(LogModuleType.General,
                        $"【AiBeautify】Ready cleared stale PageImageMd5 md5={staleMd5} remaining={remaining} pl={playListUuid} page={pageUuid}");
                }
                catch (IOException ioEx)
                {
                    // 行已清空 md5，旧件因占用暂留盘
                    NLogHelper.LogWarn(LogModuleType.General,
                        $"【AiBeautify】Ready 旧图释放被占用跳过 md5={staleMd5} pl={playListUuid} page={pageUuid}: {ioEx.Message}");
                }
                catch (Exception relEx)
                {
                    // Release errors are logged as warnings and never undo the status write.
                    NLogHelper.LogWarn(LogModuleType.General,
                        $"【AiBeautify】Ready 旧图释放 failed md5={staleMd5} pl={playListUuid} page={pageUuid}: {relEx.Message}");
                }
            }

            // Runs for every successful write, with the new status in the reason text used in the
            // log.
            BroadcastStatusFeed(playListUuid, pageUuid, $"Upsert:{status}");
        }

        /// <summary>美化状态落库后统一经 AiStatusFeed 通知页面刷新。
        /// 覆盖 Submit/Resume/Retry/删行/Cancel-Restore 等全部状态收口点。</summary>
        private void BroadcastStatusFeed(string playListUuid, string pageUuid, string reason)
        {
            // The feed is a static hook that may be null. Exceptions from it are logged and
            // swallowed, so a notification failure never fails a state change.
            try
            {
                AiBeautifyServices.AiStatusFeed?.OnBeautifyRowChanged(playListUuid, pageUuid);
            }
            catch (Exception ex)
            {
                // 表现层缓存通知失败不影响落库
                NLogHelper.LogError(LogModuleType.General,
                    $"【AiBeautify】StatusFeed broadcast failed ({reason}) pl={playListUuid} page={pageUuid}",
                    ex);
            }
        }

        /// <summary>
        /// Shortcut that fills the ids from the request. Validation failures also pass through here
        /// with blank ids.
        /// </summary>
        private void Raise(AiBeautifySubmitRequest request, int stepIndex,
            AiBeautifyTaskProgressKind kind, int? errorCode = null)
        {
            Raise(new AiBeautifyTaskProgressEvent
            {
                PlayListUuid = request.PlayListUuid,
                PageUuid = request.PageUuid,
                StepIndex = stepIndex,
                Kind = kind,
                ErrorCode = errorCode
            });
        }

        /// <summary>UI 据此决定重启页是否优先显示进度条（本进程 + 活跃 CTS 双条件）。</summary>
        public bool IsRunningInProcess(string playListUuid, string pageUuid)
        {
            // Requires a live source as well as a matching page. After an operation's finally
            // clears the pointer, this returns false even though the row may still read Running.
            lock (_ctsGate)
            {
                return _activeCts != null &&
                       string.Equals(_activePlayListUuid, playListUuid, StringComparison.Ordinal) &&
                       string.Equals(_activePageUuid, pageUuid, StringComparison.Ordinal);
            }
        }

        /// <summary>
        /// 等待期间的步骤进度：转发步骤序号（缺省为 1）、标题与副标题。
        /// </summary>
        private void RaiseStepProgress(
            string playListUuid,
            string pageUuid,
            long historyId,
            AiCommonStepProgress progress)
        {
            // Forwarded as Running. A missing step index becomes 1, which matches the step raised
            // when a task is accepted.
            NLogHelper.LogDebug(LogModuleType.General,
                $"【AiBeautify】SSE step hid={historyId} step={progress.StepIndex} title={progress.Title} subtitle={progress.Subtitle}");

            Raise(new AiBeautifyTaskProgressEvent
            {
                PlayListUuid = playListUuid,
                PageUuid = pageUuid,
                StepIndex = progress.StepIndex ?? 1,
                Title = progress.Title,
                Subtitle = progress.Subtitle,
                Kind = AiBeautifyTaskProgressKind.Running
            });
        }

        private void Raise(AiBeautifyTaskProgressEvent ev)
        {
            // The delegate is copied once, so the subscriber count logged and the invocation below
            // use the same set of handlers even if subscriptions change concurrently.
            var sink = ProgressChanged;
            // Only terminal events are logged here. Zero subscribers produces a warning, because
            // such an outcome reaches no listener.
            if (ev.Kind is AiBeautifyTaskProgressKind.Ready
                or AiBeautifyTaskProgressKind.Failed
                or AiBeautifyTaskProgressKind.Cancelled)
            {
                int n = sink?.GetInvocationList().Length ?? 0;
                string msg =
                    $"【AiBeautify】Raise terminal kind={ev.Kind} subscribers={n} " +
                    $"pl={ev.PlayListUuid} page={ev.PageUuid} code={ev.ErrorCode}";
                if (n == 0)
                {
                    NLogHelper.LogWarn(LogModuleType.General, msg);
                }
                else
                {
                    NLogHelper.LogInfo(LogModuleType.General, msg);
                }
            }

            // Handlers run synchronously on the calling thread. An exception from a handler
            // propagates into the calling method, for example into SubmitAsync's catch blocks.
            sink?.Invoke(ev);
        }
    }
}
