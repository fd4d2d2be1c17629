/*
 * Starts, resumes and finishes ai-resize jobs for one scene of a playlist. A job submits the
 * Polotno JSON and target size to the cloud, waits for an end state through a wait core fed with
 * an SSE URL and headers, then imports the returned JSON as a scene, replaces the page content and
 * saves the playlist. Each job is tracked in a static Sessions dictionary keyed by playlist and
 * scene index. Its status is mirrored in a Resize row of the page repository: Running with a task
 * id, then an unread Succeeded or Failed marker, or the row is deleted on cancel. Each successful
 * row write broadcasts AiProgramStatusChanged. RunAsync, ResumeAsync and RetryApplyAsync first
 * claim the key with TryAdd, and the entry stays after the job ends until AcknowledgeSession or
 * RequestCancelAsync removes it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using Base.MessageCenter;
using Brireria.Base.Network.Http.Interface;
using Brireria.Base.Network.Http.Sse;
using Brireria.Base.Utils.Helper;
using Brireria.Base.Utils.Models;
using Config;
using Config.Cloud;
using DB.DAL.DBModels;
using Brireria.Base.Log;
using Brireria.BLL.Cloud.AiResize.Models;
using Brireria.BLL.Cloud.Login.Models;
using Brireria.BLL.Cloud.Login.Services;
using Brireria.BLL.Cloud.Request;
using Brireria.Core.AiBeautify.Model;
using Brireria.Core.AiBeautify.Repository;
using Brireria.Core.Program.Model.Data;
using Brireria.Core.Program.PolotnoImport;
using Brireria.Core.Program.PolotnoImport.Model;
using Brireria.Core.TemplateAi;

namespace Brireria.BLL.Cloud.AiResize
{
    /// <summary>
    /// ai-resize 异步任务编排。
    /// </summary>
    public sealed class AiResizeService : Login.Services.AbsCloudService, IAiResizeService
    {
        /// <summary>
        /// RunAsync submits at most this many times. It only loops again when a wait ends as Failed
        /// or with the message "status_6". Version code 60009, cancellation and a submit error end
        /// the loop at once.
        /// </summary>
        private const int MaxAttempts = 3;

        /// <summary>
        /// Static, so all instances and the static query methods share it. Keys come from
        /// IAiResizeService.MakeSessionKey, and TryGetRunningSession finds a playlist's keys by the
        /// prefix of playlist uuid plus "|". Finished entries are not removed by the job methods,
        /// so another job on the same key gets already_running until AcknowledgeSession or
        /// RequestCancelAsync drops the entry.
        /// </summary>
        private static readonly ConcurrentDictionary<string, SessionEntry> Sessions =
            new ConcurrentDictionary<string, SessionEntry>();

        private readonly ITemplateSceneCore _sceneCore;
        private readonly PolotnoSceneTransformService _transformService;
        /// <summary>
        /// Called once per submit attempt in RunAsync and once per ResumeAsync, so each wait gets
        /// its own wait core instance.
        /// </summary>
        private readonly Func<IAiResizeWaitCore> _waitCoreFactory;
        /// <summary>
        /// Every read and write here uses rows of kind AiPageFeatureKind.Resize, keyed by playlist
        /// uuid and page uuid.
        /// </summary>
        private readonly AiBeautifyPageRepository _pageRepo;

        /// <summary>
        /// The factory lambda builds a new SseClient and AiResizeStatusQuery on every call, so
        /// waits do not share a client.
        /// </summary>
        public AiResizeService()
            : this(
                new TemplateSceneCore(),
                new PolotnoSceneTransformService(),
                () => new AiResizeWaitCore(
                    new SseClient(),
                    new AiResizeStatusQuery()),
                new AiBeautifyPageRepository())
        {
        }

        /// <summary>
        /// Any null dependency throws ArgumentNullException, so the other members can use these
        /// fields without null checks.
        /// </summary>
        public AiResizeService(
            ITemplateSceneCore sceneCore,
            PolotnoSceneTransformService transformService,
            Func<IAiResizeWaitCore> waitCoreFactory,
            AiBeautifyPageRepository pageRepo)
        {
            _sceneCore = sceneCore ?? throw new ArgumentNullException(nameof(sceneCore));
            _transformService = transformService ?? throw new ArgumentNullException(nameof(transformService));
            _waitCoreFactory = waitCoreFactory ?? throw new ArgumentNullException(nameof(waitCoreFactory));
            _pageRepo = pageRepo ?? throw new ArgumentNullException(nameof(pageRepo));
        }

        /// <summary>读取指定 scene 的任务状态（不清除）；供切换页面恢复。</summary>
        public AiResizeSessionSnapshot TryGetSession(string playlistUuid, int sceneIndex)
        {
            // Returns a copy taken under the entry's lock and leaves the entry in place. Finished
            // or failed entries are still returned until they are acknowledged.
            var key = IAiResizeService.MakeSessionKey(playlistUuid, sceneIndex);
            return Sessions.TryGetValue(key, out var entry) ? entry.ToSnapshot() : null;
        }

        /// <summary>返回本播放单第一个进行中的会话。</summary>
        public AiResizeSessionSnapshot TryGetRunningSession(string playlistUuid)
        {
            // A null uuid turns into the prefix "|". ConcurrentDictionary enumeration has no
            // defined order, so "first" means whichever running entry is met first.
            var prefix = (playlistUuid ?? string.Empty) + "|";
            foreach (var kv in Sessions)
            {
                if (!kv.Key.StartsWith(prefix, StringComparison.Ordinal))
                {
                    continue;
                }

                if (kv.Value.State == AiResizeSessionState.Running)
                {
                    return kv.Value.ToSnapshot();
                }
            }

            return null;
        }

        /// <summary>
        /// Looks at every playlist; reads each entry's State without taking a snapshot.
        /// </summary>
        public static bool HasAnyRunningSession()
        {
            foreach (var kv in Sessions)
            {
                if (kv.Value.State == AiResizeSessionState.Running)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Builds a list of snapshots of running entries across all playlists; it is empty when
        /// none are running.
        /// </summary>
        public static IReadOnlyList<AiResizeSessionSnapshot> ListRunningSessions()
        {
            var list = new List<AiResizeSessionSnapshot>();
            foreach (var kv in Sessions)
            {
                if (kv.Value.State == AiResizeSessionState.Running)
                {
                    list.Add(kv.Value.ToSnapshot());
                }
            }

            return list;
        }

        /// <summary>从 DB-33 读取「进行中但内存会话丢失」的 ai-resize 记录。</summary>
        public AiResizePersistedRunning TryGetPersistedRunning(string playlistUuid, string pageUuid)
        {
            // Blank arguments return null without touching the repository.
            if (string.IsNullOrWhiteSpace(playlistUuid) || string.IsNullOrWhiteSpace(pageUuid))
            {
                return null;
            }

            var row = _pageRepo.Get(playlistUuid, pageUuid, AiPageFeatureKind.Resize);

            // A row only counts if it is still Running and carries a non-blank TaskId.
            // MarkResizeUnread clears TaskId, so finished rows never match here.
            var eligible = row != null
                           && row.BeautifyStatus == BeautifyStatus.Running
                           && !string.IsNullOrWhiteSpace(row.TaskId);

            return eligible
                ? new AiResizePersistedRunning
                {
                    PlaylistUuid = row.PlayListUuid,
                    PageUuid = row.PageUuid,
                    TaskId = row.TaskId
                }
                : null;
        }

        /// <summary>本播放单 DB-33 扫描第一条 ai-resize Running 行。</summary>
        public AiResizePersistedRunning TryGetAnyPersistedRunning(string playlistUuid)
        {
            if (string.IsNullOrWhiteSpace(playlistUuid))
            {
                return null;
            }

            // Returns the first eligible row in the order the repository lists them; the rest are
            // ignored.
            foreach (var row in _pageRepo.ListByPlayList(playlistUuid, AiPageFeatureKind.Resize))
            {
                if (row.BeautifyStatus != BeautifyStatus.Running || string.IsNullOrWhiteSpace(row.TaskId))
                {
                    continue;
                }

                return new AiResizePersistedRunning
                {
                    PlaylistUuid = row.PlayListUuid,
                    PageUuid = row.PageUuid,
                    TaskId = row.TaskId
                };
            }

            return null;
        }

        /// <summary>
        /// 未读提示（AiNotifyState 为成功或失败）。
        /// </summary>
        public AiResizePersistedUnread TryGetPersistedUnread(string playlistUuid, string pageUuid)
        {
            // Blank arguments return null without touching the repository.
            if (string.IsNullOrWhiteSpace(playlistUuid) || string.IsNullOrWhiteSpace(pageUuid))
            {
                return null;
            }

            var row = _pageRepo.Get(playlistUuid, pageUuid, AiPageFeatureKind.Resize);
            if (row is null)
            {
                return null;
            }

            // Only Succeeded and Failed, the two values MarkResizeUnread writes, produce a hint.
            // None, the value set by UpsertResizeRunning and by marking read, returns null like
            // any other value.
            switch (row.AiNotifyState)
            {
                case AiNotifyState.Succeeded:
                    return new AiResizePersistedUnread
                    {
                        PlaylistUuid = row.PlayListUuid,
                        PageUuid = row.PageUuid,
                        Succeeded = true
                    };
                case AiNotifyState.Failed:
                    return new AiResizePersistedUnread
                    {
                        PlaylistUuid = row.PlayListUuid,
                        PageUuid = row.PageUuid,
                        Succeeded = false
                    };
                default:
                    return null;
            }
        }

        /// <summary>确认后清除 Session + 写已读。</summary>
        public void AcknowledgeSession(string playlistUuid, int sceneIndex, string pageUuid = null)
        {
            // A pageUuid passed by the caller wins; otherwise the page is taken from the in-memory
            // entry if there is one.
            var key = IAiResizeService.MakeSessionKey(playlistUuid, sceneIndex);
            var effectivePageUuid = pageUuid;
            if (Sessions.TryGetValue(key, out var entry))
            {
                if (string.IsNullOrWhiteSpace(effectivePageUuid))
                {
                    effectivePageUuid = entry.PageUuid;
                }

                // A running entry is kept so an acknowledge during a job does not drop its
                // tracking. The row is still marked read below.
                if (entry.State != AiResizeSessionState.Running)
                {
                    Sessions.TryRemove(key, out _);
                    NLogHelper.LogInfo(LogModuleType.AiResize,
                        $"AiResize Session 已确认清除 key={key}");
                }
            }

            // With neither an argument nor an entry to name the page, no row can be marked, so
            // nothing is broadcast.
            if (string.IsNullOrWhiteSpace(effectivePageUuid))
            {
                return;
            }

            // The broadcast goes out only when the repository reports at least one changed row.
            // MarkResizeRowRead returns 0 on error, so a failed update sends nothing.
            if (MarkResizeRowRead(playlistUuid, effectivePageUuid) > 0)
            {
                NotifyStatusChanged(playlistUuid, effectivePageUuid);
            }
        }

        /// <summary>把 ai-resize 行 AiNotifyState 置 None（已读）。</summary>
        private int MarkResizeRowRead(string playlistUuid, string pageUuid)
        {
            // Repository errors are logged and turned into 0 changed rows, so AcknowledgeSession
            // never throws from here.
            try
            {
                return _pageRepo.MarkAiNotifyRead(playlistUuid, pageUuid, AiPageFeatureKind.Resize);
            }
            catch (Exception ex)
            {
                NLogHelper.LogError(LogModuleType.AiResize,
                    $"AiResize MarkResizeRowRead failed pl={playlistUuid} page={pageUuid}", ex);
                return 0;
            }
        }

        /// <summary>用 Polotno JSON 启动一个 ai-resize 异步任务。</summary>
        public async Task<AiResizeServiceResult> RunAsync(
            string playlistUuid,
            int sceneIndex,
            PlayListData playList,
            string polotnoJsonText,
            int targetWidth,
            int targetHeight,
            IProgress<AiResizeUiProgress> progress = null,
            CancellationToken cancellationToken = default)
        {
            // This check runs before the session key is claimed and outside the try, so invalid
            // input leaves no session or row behind. SceneItems is dereferenced here, so a null
            // list throws instead of returning invalid_input.
            if (playList == null
                || string.IsNullOrWhiteSpace(polotnoJsonText)
                || targetWidth <= 0
                || targetHeight <= 0
                || sceneIndex < 0
                || sceneIndex >= playList.SceneItems.Count)
            {
                return AiResizeServiceResult.Fail("invalid_input");
            }

            // An explicit playlistUuid wins, then playList.Uuid, then the empty string. The same
            // value keys the session and the row.
            var effectivePlaylistUuid = playlistUuid ?? playList.Uuid ?? string.Empty;
            // The row's page uuid is the Uuid of the chosen scene item, turned into text.
            var pageUuid = playList.SceneItems[sceneIndex].Uuid.ToString();
            var sessionKey = IAiResizeService.MakeSessionKey(effectivePlaylistUuid, sceneIndex);
            var entry = new SessionEntry(effectivePlaylistUuid, sceneIndex, pageUuid);
            // TryAdd claims the key atomically, so two concurrent calls for one scene cannot both
            // run. The loser returns already_running without changing any state.
            if (!Sessions.TryAdd(sessionKey, entry))
            {
                return AiResizeServiceResult.Fail("already_running");
            }

            // Only read for the elapsed time in the success log.
            var sw = Stopwatch.StartNew();
            NLogHelper.LogInfo(LogModuleType.AiResize,
                $"AiResize 开始 session={sessionKey} page={pageUuid} canvas={targetWidth}x{targetHeight}");

            try
            {
                // Progress starts at 5 percent on step 0 before the first network call.
                ReportProgress(entry, progress, 5, stepIndex: 0, message: "submit");

                AiResizeServiceResult lastFailure = null;
                for (var attempt = 1; attempt <= MaxAttempts; attempt++)
                {
                    // Checked before each attempt; the exception goes to the
                    // OperationCanceledException handler below.
                    cancellationToken.ThrowIfCancellationRequested();
                    NLogHelper.LogInfo(
                        LogModuleType.AiResize,
                        $"AiResize Submit attempt={attempt}/{MaxAttempts} session={sessionKey}");

                    // Each attempt is a new submission, so each retry gets a new cloud id.
                    var submit = await SubmitAsync(polotnoJsonText, targetWidth, targetHeight, cancellationToken)
                        .ConfigureAwait(false);
                    // A submit error is never retried. The row is deleted rather than marked
                    // unread, so a rejected submission leaves no unread hint, only the Failed
                    // entry.
                    if (!submit.Ok)
                    {
                        var failure = AiResizeServiceResult.Fail(submit.ErrorCode, submit.ErrorMessage);
                        entry.MarkFailed(failure.ErrorCode, failure.ErrorMessage);
                        DeleteResizeRow(effectivePlaylistUuid, pageUuid);
                        return failure;
                    }

                    // The Running row with the cloud id is written before waiting, so
                    // TryGetPersistedRunning can find the task for ResumeAsync or
                    // RequestCancelAsync if the in-memory session is lost. On a retry the new id
                    // replaces the earlier one in the row.
                    UpsertResizeRunning(effectivePlaylistUuid, pageUuid, submit.AigcId);
                    entry.SetTaskId(submit.AigcId);
                    ReportProgress(entry, progress, 10, stepIndex: 0, message: "waiting");

                    var waitCore = _waitCoreFactory();
                    // Maps wait steps to percent as 10 + (step + 1) * 20, clamped to 10..85. Step
                    // 0 gives 30, step 1 gives 50, step 2 gives 70, and step 3 would give 90, so
                    // it is clamped to 85.
                    var stepProgress = new Progress<AiResizeStepProgress>(p =>
                    {
                        var percent = Math.Clamp(10 + ((p.StepIndex + 1) * 20), 10, 85);
                        ReportProgress(entry, progress, percent, p.StepIndex, p.Message);
                    });

                    var waitResult = await waitCore.WaitUntilTerminalAsync(
                        submit.AigcId, submit.SseUrl, submit.SseHeaders, stepProgress, cancellationToken)
                        .ConfigureAwait(false);

                    // A wait that reports Canceled is treated like cancellation: the cloud history
                    // is deleted, the row is removed and no unread hint is left.
                    if (waitResult.Outcome == AiResizeWaitOutcome.Canceled)
                    {
                        await DeleteHistorySilentlyAsync(submit.AigcId).ConfigureAwait(false);
                        var canceled = AiResizeServiceResult.Fail("canceled");
                        entry.MarkFailed(canceled.ErrorCode, canceled.ErrorMessage);
                        DeleteResizeRow(effectivePlaylistUuid, pageUuid);
                        return canceled;
                    }

                    // Success also needs non-blank JSON. A Success with blank JSON falls through:
                    // it is not Failed, so unless the message is "status_6" the loop breaks and
                    // the job ends as failed.
                    if (waitResult.Outcome == AiResizeWaitOutcome.Success
                        && !string.IsNullOrWhiteSpace(waitResult.PolotnoJsonText))
                    {
                        var decoration = await PaceTerminalStepsAndApplyAsync(
                            entry, progress, playList, sceneIndex, targetWidth, targetHeight,
                            waitResult.PolotnoJsonText, cancellationToken).ConfigureAwait(false);
                        // The unread marker is written whether the import worked or not. An import
                        // or save failure is returned here directly and is never resubmitted to
                        // the cloud.
                        MarkResizeUnread(effectivePlaylistUuid, pageUuid, decoration.IsSuccess);
                        if (decoration.IsSuccess)
                        {
                            sw.Stop();
                            NLogHelper.LogInfo(LogModuleType.AiResize,
                                $"AiResize 成功 session={sessionKey} attempt={attempt} elapsedMs={sw.ElapsedMilliseconds}");
                        }

                        return decoration;
                    }

                    // Checked before the retry decision, so code 60009 in the wait's error message
                    // ends the job without another attempt.
                    if (IsVersionTooLowCode(waitResult.ErrorMessage))
                    {
                        return await StopOnVersionTooLowAsync(entry, effectivePlaylistUuid, pageUuid, submit.AigcId)
                            .ConfigureAwait(false);
                    }

                    // A retry happens when the message is exactly "status_6" or the outcome is
                    // Failed. Any other outcome that reaches this point ends the loop.
                    var statusFailed = string.Equals(
                                           waitResult.ErrorMessage,
                                           "status_6",
                                           StringComparison.Ordinal)
                                       || waitResult.Outcome == AiResizeWaitOutcome.Failed;
                    // Overwritten on each attempt, so the final result carries the last attempt's
                    // message; a null message becomes "failed".
                    lastFailure = AiResizeServiceResult.Fail("failed", waitResult.ErrorMessage ?? "failed");

                    // With MaxAttempts 3, attempts 1 and 2 can continue, and a third failure
                    // breaks out with lastFailure.
                    if (statusFailed && attempt < MaxAttempts)
                    {
                        NLogHelper.LogWarn(LogModuleType.AiResize,
                            $"AiResize status 失败将重试 session={sessionKey} err={waitResult.ErrorMessage}");
                        continue;
                    }

                    break;
                }

                // The loop always runs at least once, so the fallback only covers lastFailure
                // still being null.
                var final = lastFailure ?? AiResizeServiceResult.Fail("failed");
                entry.MarkFailed(final.ErrorCode, final.ErrorMessage);
                // Unlike a cancel, a cloud failure keeps the row, now with a Failed unread marker
                // and no task id.
                MarkResizeUnread(effectivePlaylistUuid, pageUuid, false);
                return final;
            }
            catch (OperationCanceledException)
            {
                await DeleteHistorySilentlyAsync(entry.TaskId).ConfigureAwait(false);
                var canceled = AiResizeServiceResult.Fail("canceled");
                entry.MarkFailed(canceled.ErrorCode, canceled.ErrorMessage);
                DeleteResizeRow(effectivePlaylistUuid, pageUuid);
                return canceled;
            }
            catch (Exception ex)
            {
                // Any other exception ends the job as failed with the exception text, without
                // further retries.
                NLogHelper.LogError(LogModuleType.AiResize, $"AiResize 异常 session={sessionKey}", ex);
                var fail = AiResizeServiceResult.Fail("failed", ex.Message);
                entry.MarkFailed(fail.ErrorCode, fail.ErrorMessage);
                // MarkResizeUnread already logs its own errors; this outer guard makes sure the
                // method still returns fail if anything escapes it.
                try
                {
                    MarkResizeUnread(effectivePlaylistUuid, pageUuid, false);
                }
                catch (Exception markEx)
                {
                    NLogHelper.LogWarn(LogModuleType.AiResize,
                        $"AiResize 异常分支 MarkResizeUnread 再失败 session={sessionKey}: {markEx.Message}");
                }

                return fail;
            }
        }

        /// <summary>恢复一个未完成任务：Upsert Running + 接管进度 + SSE 等待。</summary>
        public async Task<AiResizeServiceResult> ResumeAsync(
            string playlistUuid,
            int sceneIndex,
            PlayListData playList,
            string pageUuid,
            string taskId,
            int targetWidth,
            int targetHeight,
            IProgress<AiResizeUiProgress> progress = null,
            CancellationToken cancellationToken = default)
        {
            // Needs the stored page uuid and task id instead of JSON. The page uuid is used as
            // given and is not checked against the scene at sceneIndex.
            if (playList == null
                || string.IsNullOrWhiteSpace(pageUuid)
                || string.IsNullOrWhiteSpace(taskId)
                || targetWidth <= 0
                || targetHeight <= 0
                || sceneIndex < 0
                || sceneIndex >= playList.SceneItems.Count)
            {
                return AiResizeServiceResult.Fail("invalid_input");
            }

            // Same playlist fallback as RunAsync, so the key matches the one the original run
            // used.
            var effectivePlaylistUuid = playlistUuid ?? playList.Uuid ?? string.Empty;
            var sessionKey = IAiResizeService.MakeSessionKey(effectivePlaylistUuid, sceneIndex);
            var entry = new SessionEntry(effectivePlaylistUuid, sceneIndex, pageUuid);
            // Shares the key space with RunAsync, so a resume is refused while an entry for that
            // scene exists.
            if (!Sessions.TryAdd(sessionKey, entry))
            {
                return AiResizeServiceResult.Fail("already_running");
            }

            NLogHelper.LogInfo(LogModuleType.AiResize,
                $"AiResize Resume session={sessionKey} taskId={taskId}");

            try
            {
                // Rewriting the Running row also resets AiNotifyState to None, so a stale unread
                // hint is cleared while the job runs.
                UpsertResizeRunning(effectivePlaylistUuid, pageUuid, taskId);
                entry.SetTaskId(taskId);
                // Resume starts at 10 percent, the level RunAsync reaches after submitting.
                ReportProgress(entry, progress, 10, stepIndex: 0, message: "resume");

                // Nothing is submitted; the SSE address for the existing task is built directly,
                // which only fails when no server node is available.
                var transport = await BuildSseTransportAsync(taskId).ConfigureAwait(false);
                if (!transport.Ok)
                {
                    var fail = AiResizeServiceResult.Fail(transport.ErrorCode, transport.ErrorMessage);
                    entry.MarkFailed(fail.ErrorCode, fail.ErrorMessage);
                    DeleteResizeRow(effectivePlaylistUuid, pageUuid);
                    return fail;
                }

                var waitCore = _waitCoreFactory();
                // Same step-to-percent mapping as RunAsync: step 1 gives 50, clamped to 10..85.
                var stepProgress = new Progress<AiResizeStepProgress>(p =>
                {
                    var percent = Math.Clamp(10 + ((p.StepIndex + 1) * 20), 10, 85);
                    ReportProgress(entry, progress, percent, p.StepIndex, p.Message);
                });

                var waitResult = await waitCore.WaitUntilTerminalAsync(
                    taskId, transport.SseUrl, transport.SseHeaders, stepProgress, cancellationToken)
                    .ConfigureAwait(false);

                // Cancel handling matches RunAsync: the cloud history and the row are deleted and
                // no unread hint is left.
                if (waitResult.Outcome == AiResizeWaitOutcome.Canceled)
                {
                    await DeleteHistorySilentlyAsync(taskId).ConfigureAwait(false);
                    var canceled = AiResizeServiceResult.Fail("canceled");
                    entry.MarkFailed(canceled.ErrorCode, canceled.ErrorMessage);
                    DeleteResizeRow(effectivePlaylistUuid, pageUuid);
                    return canceled;
                }

                if (waitResult.Outcome == AiResizeWaitOutcome.Success
                    && !string.IsNullOrWhiteSpace(waitResult.PolotnoJsonText))
                {
                    var decoration = await PaceTerminalStepsAndApplyAsync(
                        entry, progress, playList, sceneIndex, targetWidth, targetHeight,
                        waitResult.PolotnoJsonText, cancellationToken).ConfigureAwait(false);
                    MarkResizeUnread(effectivePlaylistUuid, pageUuid, decoration.IsSuccess);
                    return decoration;
                }

                // Code 60009 stops the cloud task and deletes the row, as in RunAsync.
                if (IsVersionTooLowCode(waitResult.ErrorMessage))
                {
                    return await StopOnVersionTooLowAsync(entry, effectivePlaylistUuid, pageUuid, taskId)
                        .ConfigureAwait(false);
                }

                // Resume has no retry loop; any other non-success outcome is final and leaves a
                // Failed unread marker.
                var f = AiResizeServiceResult.Fail("failed", waitResult.ErrorMessage ?? "failed");
                entry.MarkFailed(f.ErrorCode, f.ErrorMessage);
                MarkResizeUnread(effectivePlaylistUuid, pageUuid, false);
                return f;
            }
            catch (OperationCanceledException)
            {
                // The task id is always known here, so the cloud history deletion is attempted
                // whenever the id parses as a number.
                await DeleteHistorySilentlyAsync(taskId).ConfigureAwait(false);
                var canceled = AiResizeServiceResult.Fail("canceled");
                entry.MarkFailed(canceled.ErrorCode, canceled.ErrorMessage);
                DeleteResizeRow(effectivePlaylistUuid, pageUuid);
                return canceled;
            }
            catch (Exception ex)
            {
                // Same handling as in RunAsync: logged, entry failed, unread Failed marker
                // attempted under its own guard.
                NLogHelper.LogError(LogModuleType.AiResize, $"AiResize Resume 异常 session={sessionKey}", ex);
                var fail = AiResizeServiceResult.Fail("failed", ex.Message);
                entry.MarkFailed(fail.ErrorCode, fail.ErrorMessage);
                try
                {
                    MarkResizeUnread(effectivePlaylistUuid, pageUuid, false);
                }
                catch (Exception markEx)
                {
                    NLogHelper.LogWarn(LogModuleType.AiResize,
                        $"AiResize Resume 异常分支 MarkResizeUnread 再失败 session={sessionKey}: {markEx.Message}");
                }

                return fail;
            }
        }

        /// <summary>
        /// Finds the task id in this order: the hint, the in-memory entry, the page's Running row,
        /// then the playlist's first Running row. It then clears the entry, deletes the local row
        /// and deletes the cloud history whatever it found. This method does not cancel the token
        /// of a running RunAsync; it marks the entry failed, which makes later progress updates on
        /// that entry no-ops.
        /// </summary>
        public async Task RequestCancelAsync(string playlistUuid, int sceneIndex, string taskIdHint = null)
        {
            var taskId = taskIdHint;
            string pageUuid = null;
            var key = IAiResizeService.MakeSessionKey(playlistUuid, sceneIndex);
            // The entry is only read here; it is removed further down after the lookups.
            if (Sessions.TryGetValue(key, out var entry))
            {
                if (string.IsNullOrWhiteSpace(taskId))
                {
                    taskId = entry.TaskId;
                }

                pageUuid = entry.PageUuid;
            }

            // 重启后场景页从 DB 恢复显示态，本地 Session 被 AcknowledgeSession 清掉后拿不到 taskId，退到 DB
            if (string.IsNullOrWhiteSpace(taskId) && !string.IsNullOrWhiteSpace(playlistUuid))
            {
                // With a known page, only that page's Running row is asked, and the page stays as
                // it is.
                if (!string.IsNullOrWhiteSpace(pageUuid))
                {
                    taskId = TryGetPersistedRunning(playlistUuid, pageUuid)?.TaskId;
                }
                else
                {
                    // Without a page, both the task id and the page come from the first Running
                    // row of the playlist, which may not be the scene at sceneIndex.
                    var anyPersisted = TryGetAnyPersistedRunning(playlistUuid);
                    taskId = anyPersisted?.TaskId;
                    pageUuid = anyPersisted?.PageUuid;
                }
            }

            // 进来即清内存状态 + 删本地行 + 删云端，无条件

            // 入口日志：先打「想要取消」的现场，再按分支处理，便于区分「Session 没命中」还是「4xx」
            NLogHelper.LogInfo(LogModuleType.AiResize,
                $"AiResize RequestCancel begin pl={playlistUuid} scene={sceneIndex} taskId={taskId ?? "-"}");

            // MarkFailed runs before removal, so any holder of this entry sees Failed/canceled
            // rather than Running.
            if (entry != null)
            {
                entry.MarkFailed("canceled", "canceled");
                Sessions.TryRemove(key, out _);
            }

            // Covers a hint task id with no session entry: the page to clear is then taken from
            // the playlist's first Running row.
            if (string.IsNullOrWhiteSpace(pageUuid) && !string.IsNullOrWhiteSpace(playlistUuid))
            {
                pageUuid = TryGetAnyPersistedRunning(playlistUuid)?.PageUuid;
            }

            // DeleteResizeRow also broadcasts the status change when the delete works.
            if (!string.IsNullOrWhiteSpace(pageUuid))
            {
                DeleteResizeRow(playlistUuid, pageUuid);
            }

            // Without a task id nothing can be deleted in the cloud; only the local row and
            // session were cleared.
            if (string.IsNullOrWhiteSpace(taskId))
            {
                // 没 taskId 就没法打云端 DELETE history，只剩本地清行；
                // 留 warn，让上层能在日志里区分「已经删云端」和「仅本地兜底」
                NLogHelper.LogWarn(LogModuleType.AiResize,
                    "AiResize RequestCancel 无 taskId，无法 DELETE history（仅清本地）");
            }
            else
            {
                // Never throws: the parse guard, the missing server node and request errors are
                // all handled inside and only logged.
                await DeleteHistorySilentlyAsync(taskId).ConfigureAwait(false);
            }

            NLogHelper.LogInfo(LogModuleType.AiResize,
                $"AiResize RequestCancel end pl={playlistUuid} scene={sceneIndex} taskId={taskId ?? "-"}");
        }

        /// <summary>60009 → 静默删除云端任务 + 删本地行。</summary>
        private async Task<AiResizeServiceResult> StopOnVersionTooLowAsync(
            SessionEntry entry,
            string playlistUuid,
            string pageUuid,
            string aigcId)
        {
            // Returns error code 60009 after deleting the cloud task and the row. No unread marker
            // is written, unlike other failures.
            NLogHelper.LogWarn(LogModuleType.AiResize,
                $"AiResize 60009 版本过低，停止云任务 pl={playlistUuid} page={pageUuid} taskId={aigcId ?? "-"}");
            await DeleteHistorySilentlyAsync(aigcId).ConfigureAwait(false);
            var fail = AiResizeServiceResult.Fail("60009");
            entry.MarkFailed(fail.ErrorCode, fail.ErrorMessage);
            DeleteResizeRow(playlistUuid, pageUuid);
            return fail;
        }

        /// <summary>
        /// The id must parse as a long. Null, blank or non-numeric ids, such as a task id never
        /// set, skip the call. No cancellation token is passed, so the delete still runs after the
        /// job's token was cancelled.
        /// </summary>
        private async Task DeleteHistorySilentlyAsync(string aigcId)
        {
            if (string.IsNullOrWhiteSpace(aigcId) || !long.TryParse(aigcId, out var id))
            {
                return;
            }

            try
            {
                // A null server node is taken as not logged in, and the delete is skipped with a
                // warning.
                var serverNode = await GetCurrentServerNodeAsync().ConfigureAwait(false);
                if (serverNode == null)
                {
                    NLogHelper.LogWarn(LogModuleType.AiResize,
                        $"AiResize DeleteHistory 跳过（未登录） id={aigcId}");
                    return;
                }

                // The numeric id goes both into the path and into the request body.
                var deletePath = $"v1/web-backend-service/aigc/history/{id}";
                var response = await CloudPlatformClient.ForNode(serverNode).DeleteAsync<object>(
                    deletePath,
                    body: new { id }).ConfigureAwait(false);
                // Counts as deleted when the client reports success or the code is in 200..299;
                // anything else is only logged.
                if (response.IsSuccess || (response.Code >= 200 && response.Code < 300))
                {
                    NLogHelper.LogInfo(LogModuleType.AiResize,
                        $"AiResize DeleteHistory ok id={aigcId} code={response.Code}");
                }
                else
                {
                    NLogHelper.LogWarn(LogModuleType.AiResize,
                        $"AiResize DeleteHistory 失败 id={aigcId} code={response.Code} msg={response.Message}");
                }
            }
            catch (Exception ex)
            {
                NLogHelper.LogWarn(LogModuleType.AiResize,
                    $"AiResize DeleteHistory 异常 id={aigcId}: {ex.Message}");
            }
        }

        /// <summary>
        /// Writes the row that TryGetPersistedRunning reads: Running with the task id and
        /// AiNotifyState None. Errors are logged and swallowed, so the job goes on even if the row
        /// was not written.
        /// </summary>
        private void UpsertResizeRunning(string playlistUuid, string pageUuid, string taskId)
        {
            try
            {
                _pageRepo.Upsert(new AiBeautifyPageEntity
                {
                    PlayListUuid = playlistUuid,
                    PageUuid = pageUuid,
                    Kind = AiPageFeatureKind.Resize,
                    TaskId = taskId,
                    BeautifyStatus = BeautifyStatus.Running,
                    CanRevertToOriginal = 0,
                    AiNotifyState = AiNotifyState.None,
                    State = 1
                });
                // Inside the try, so the broadcast only goes out after the upsert worked.
                NotifyStatusChanged(playlistUuid, pageUuid);
            }
            catch (Exception ex)
            {
                NLogHelper.LogWarn(LogModuleType.AiResize, $"AiResize 写 Running 行失败: {ex.Message}");
            }
        }

        /// <summary>
        /// Ends the row: status Unbeautified, TaskId null and an unread Succeeded or Failed marker.
        /// Such a row no longer counts as running and shows as unread until AcknowledgeSession
        /// marks it read.
        /// </summary>
        private void MarkResizeUnread(string playlistUuid, string pageUuid, bool succeeded)
        {
            try
            {
                _pageRepo.Upsert(new AiBeautifyPageEntity
                {
                    PlayListUuid = playlistUuid,
                    PageUuid = pageUuid,
                    Kind = AiPageFeatureKind.Resize,
                    TaskId = null,
                    BeautifyStatus = BeautifyStatus.Unbeautified,
                    CanRevertToOriginal = 0,
                    AiNotifyState = succeeded ? AiNotifyState.Succeeded : AiNotifyState.Failed,
                    State = 1
                });
                // The succeeded flag only reaches the debug log; the message itself carries the
                // playlist uuid alone.
                NotifyStatusChanged(playlistUuid, pageUuid, succeeded);
            }
            catch (Exception ex)
            {
                NLogHelper.LogWarn(
                    LogModuleType.AiResize,
                    $"AiResize MarkResizeUnread 失败 pl={playlistUuid} page={pageUuid}: {ex}");
            }
        }

        /// <summary>发布 AiProgramStatusChanged 消息。</summary>
        private static void NotifyStatusChanged(string playlistUuid, string pageUuid, bool? succeeded = null)
        {
            try
            {
                MessageCenter.Instance.Publish(
                    null,
                    new MessageEventArgs(
                        "AiProgramStatusChanged",
                        playlistUuid),
                    DispatcherPriority.DataBind);
                NLogHelper.LogDebug(
                    LogModuleType.AiResize,
                    $"AiResize status broadcast pl={playlistUuid} page={pageUuid} succeeded={succeeded}");
            }
            catch (ArgumentException ex)
            {
                NLogHelper.LogWarn(
                    LogModuleType.AiResize,
                    $"AiResize status broadcast failed pl={playlistUuid}: {ex.Message}");
            }
        }

        private void DeleteResizeRow(string playlistUuid, string pageUuid)
        {
            // Without both keys no row can be named, so the call does nothing and broadcasts
            // nothing.
            if (string.IsNullOrWhiteSpace(playlistUuid) || string.IsNullOrWhiteSpace(pageUuid))
            {
                return;
            }

            try
            {
                // A failed delete is logged and no broadcast is sent.
                _pageRepo.Delete(playlistUuid, pageUuid, AiPageFeatureKind.Resize);
                NotifyStatusChanged(playlistUuid, pageUuid);
            }
            catch (Exception ex)
            {
                NLogHelper.LogWarn(LogModuleType.AiResize, $"AiResize 删表行失败: {ex.Message}");
            }
        }

        /// <summary>
        /// DB-33 恢复路径：直接拼装 SSE transport 参数。
        /// </summary>
        private async Task<SubmitOutcome> BuildSseTransportAsync(string aigcId)
        {
            // Used by ResumeAsync in place of SubmitAsync. It returns a SubmitOutcome holding the
            // existing task id, so both paths hand the wait core the same kind of transport.
            var serverNode = await GetCurrentServerNodeAsync().ConfigureAwait(false);
            if (serverNode == null)
            {
                return SubmitOutcome.Error("not_logged_in");
            }

            // Same SSE resource path and header changes as the success tail of SubmitAsync.
            var ssePath = $"v1/web-backend-service/aigc/resize/{aigcId}/sse";
            var absoluteSseUrl = BuildApisAbsoluteUrl(serverNode.PlatformHost, ssePath);
            var sseHeaders = BuildSseHeaders(serverNode);
            // The shared headers are changed for streaming: Accept is set to text/event-stream and
            // any Content-Type is dropped.
            sseHeaders["Accept"] = "text/event-stream";
            sseHeaders.Remove("Content-Type");
            return SubmitOutcome.Success(aigcId, absoluteSseUrl, sseHeaders);
        }

        private static void ReportProgress(
            SessionEntry entry,
            IProgress<AiResizeUiProgress> progress,
            int percent,
            int stepIndex,
            string message,
            AiResizeUiPhase phase = AiResizeUiPhase.Running)
        {
            // The entry is updated before reporting. If the entry is no longer Running, the update
            // is ignored but the UI callback still fires.
            entry.UpdateProgress(percent, stepIndex, phase);
            progress?.Report(new AiResizeUiProgress(
                percent,
                entry.ToSnapshot().StepIndex,
                message,
                phase));
        }

        /// <summary>把当前缺失的中后段 step 直接推到 100%，再走下载 + 导入。</summary>
        private async Task<AiResizeServiceResult> PaceTerminalStepsAndApplyAsync(
            SessionEntry entry,
            IProgress<AiResizeUiProgress> progress,
            PlayListData playList,
            int sceneIndex,
            int targetWidth,
            int targetHeight,
            string polotnoJsonText,
            CancellationToken cancellationToken)
        {
            // Reads the highest step the wait reached to decide how much of the last steps to show
            // before importing.
            var currentStep = entry.ToSnapshot().StepIndex;

            // For example, a wait that ended at step 1 shows 70% compose for 0.7 s, then 100%
            // validate for 0.3 s. A wait at step 2 only pauses 0.4 s before validate, and step 3
            // or above goes straight to validate. Every delay honours the token and can throw
            // OperationCanceledException to the caller.
            if (currentStep < 2)
            {
                ReportProgress(entry, progress, percent: 70, stepIndex: 2, message: "compose");
                await Task.Delay(700, cancellationToken).ConfigureAwait(false);
            }
            else if (currentStep == 2)
            {
                await Task.Delay(400, cancellationToken).ConfigureAwait(false);
            }

            ReportProgress(entry, progress, percent: 100, stepIndex: 3, message: "validate");
            await Task.Delay(300, cancellationToken).ConfigureAwait(false);

            // Import and save happen only after this pacing, so a cancellation during the delays
            // stops the job before the page is touched.
            return await ApplyWithDownloadProgressAsync(
                entry, progress, playList, sceneIndex, targetWidth, targetHeight,
                polotnoJsonText, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>终态装饰 + 下载进度上报。</summary>
        private async Task<AiResizeServiceResult> ApplyWithDownloadProgressAsync(
            SessionEntry entry,
            IProgress<AiResizeUiProgress> progress,
            PlayListData playList,
            int sceneIndex,
            int targetWidth,
            int targetHeight,
            string polotnoJsonText,
            CancellationToken cancellationToken)
        {
            // 顶条从 0 重新数
            ReportProgress(entry, progress, percent: 0, stepIndex: 3, message: "download", phase: AiResizeUiPhase.Downloading);

            // Download percent from the import is clamped to 0..100 and reported on step 3 in the
            // Downloading phase. The entry's step index cannot drop below 3 from here.
            var result = await ApplyResultAsync(
                playList, sceneIndex, targetWidth, targetHeight, polotnoJsonText, cancellationToken,
                downloadProgress: new Progress<int>(p =>
                    ReportProgress(entry, progress, Math.Clamp(p, 0, 100), stepIndex: 3, message: "download", phase: AiResizeUiPhase.Downloading)))
                .ConfigureAwait(false);

            // On failure the entry is marked failed here; the caller still writes the unread
            // marker.
            if (!result.IsSuccess)
            {
                entry.MarkFailed(result.ErrorCode, result.ErrorMessage);
                // Only import_failed and save_failed carry the JSON back for RetryApplyAsync. A
                // replace failure, code "failed", returns without it.
                if (string.Equals(result.ErrorCode, "import_failed", StringComparison.Ordinal)
                    || string.Equals(result.ErrorCode, "save_failed", StringComparison.Ordinal))
                {
                    // 导入或保存失败：保留 JSON 以便重试
                    return AiResizeServiceResult.Fail(result.ErrorCode, result.ErrorMessage, polotnoJsonText);
                }

                return result;
            }

            // Holds 100% for 300 ms before the entry switches to Succeeded; a cancel during this
            // pause still makes the job canceled.
            ReportProgress(entry, progress, percent: 100, stepIndex: 3, message: "done", phase: AiResizeUiPhase.Downloading);
            await Task.Delay(300, cancellationToken).ConfigureAwait(false);

            // MarkSucceeded pins percent 100, step 3 and the Downloading phase, and clears the
            // error fields.
            entry.MarkSucceeded();
            return AiResizeServiceResult.Ok();
        }

        /// <summary>无云端重试：复用 <paramref name="polotnoJsonText"/> 再做一次本地装饰。</summary>
        public async Task<AiResizeServiceResult> RetryApplyAsync(
            string playlistUuid,
            int sceneIndex,
            PlayListData playList,
            string polotnoJsonText,
            int targetWidth,
            int targetHeight,
            IProgress<AiResizeUiProgress> progress = null,
            CancellationToken cancellationToken = default)
        {
            // Same checks as RunAsync. No cloud call and no row write are made here, so the row
            // keeps whatever marker the earlier run left.
            if (playList == null
                || string.IsNullOrWhiteSpace(polotnoJsonText)
                || targetWidth <= 0
                || targetHeight <= 0
                || sceneIndex < 0
                || sceneIndex >= playList.SceneItems.Count)
            {
                return AiResizeServiceResult.Fail("invalid_input");
            }

            var effectivePlaylistUuid = playlistUuid ?? playList.Uuid ?? string.Empty;
            var pageUuid = playList.SceneItems[sceneIndex].Uuid.ToString();
            var sessionKey = IAiResizeService.MakeSessionKey(effectivePlaylistUuid, sceneIndex);
            var entry = new SessionEntry(effectivePlaylistUuid, sceneIndex, pageUuid);
            // The key must be free, so an earlier entry for this scene must have been acknowledged
            // or cancelled first, or this returns already_running.
            if (!Sessions.TryAdd(sessionKey, entry))
            {
                return AiResizeServiceResult.Fail("already_running");
            }

            NLogHelper.LogInfo(LogModuleType.AiResize,
                $"AiResize RetryApply session={sessionKey} page={pageUuid}");

            try
            {
                // Starts at the download stage: progress resets to 0 and the applied scene is
                // saved.
                return await ApplyWithDownloadProgressAsync(
                    entry, progress, playList, sceneIndex, targetWidth, targetHeight,
                    polotnoJsonText, cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // A cancelled retry returns canceled without the JSON, so the caller must still
                // hold its copy to retry again.
                var canceled = AiResizeServiceResult.Fail("canceled");
                entry.MarkFailed(canceled.ErrorCode, canceled.ErrorMessage);
                return canceled;
            }
            catch (Exception ex)
            {
                NLogHelper.LogError(LogModuleType.AiResize, $"AiResize RetryApply 异常 session={sessionKey}", ex);
                // Unexpected errors come back as import_failed with the JSON attached, so the same
                // input can be retried again.
                var fail = AiResizeServiceResult.Fail("import_failed", ex.Message, polotnoJsonText);
                entry.MarkFailed(fail.ErrorCode, fail.ErrorMessage);
                return fail;
            }
        }

        private async Task<SubmitOutcome> SubmitAsync(
            string polotnoJsonText,
            int targetWidth,
            int targetHeight,
            CancellationToken cancellationToken)
        {
            // Without a server node the submit is not sent and the result is not_logged_in, which
            // RunAsync treats as a non-retried submit error.
            var serverNode = await GetCurrentServerNodeAsync().ConfigureAwait(false);
            if (serverNode == null)
            {
                return SubmitOutcome.Error("not_logged_in");
            }

            // The body carries the Polotno JSON, the target size and the IANA time zone id of this
            // machine.
            var body = new Dictionary<string, object>
            {
                ["polotnoJsonText"] = polotnoJsonText,
                ["targetWidth"] = targetWidth,
                ["targetHeight"] = targetHeight,
                ["timezone"] = DateTimeHelper.GetCurrentIanaTimeZoneId()
            };

            // The cancellation token is not passed to the request; it is only checked once the
            // response has arrived.
            var response = await CloudPlatformClient.ForNode(serverNode).PostAsync<AigcHistoryRecordDto>(
                "v1/web-backend-service/aigc/resize",
                body: body).ConfigureAwait(false);

            cancellationToken.ThrowIfCancellationRequested();

            // Status 401 calls LogoutAsync and reports unauthorized.
            if (response.Code == 401)
            {
                LogoutAsync();
                return SubmitOutcome.Error("unauthorized");
            }

            // On 406 the cloud error code is used first: a gate code maps to itself, and "1001005"
            // also drops the "aigc_generateImage" user auth. Anything else becomes
            // validation_error carrying the raw code, or else the message.
            if (response.Code == 406)
            {
                var rawCode = response.Data?.CloudErrorCode;
                var rawMsg = response.Data?.CloudErrorMsg ?? response.Data?.ErrorMsg;
                NLogHelper.LogWarn(LogModuleType.AiResize,
                    $"AiResize Submit 406 cloudCode={rawCode} msg={rawMsg}");

                if (TryMapGateCode(rawCode, out var mappedByCloud))
                {
                    return SubmitOutcome.Error(mappedByCloud, rawMsg);
                }

                if (rawCode == "1001005")
                {
                    RemoveCloudUserAuth("aigc_generateImage");
                    return SubmitOutcome.Error("1001005", rawMsg);
                }

                return SubmitOutcome.Error("validation_error", rawCode ?? rawMsg ?? "validation_error");
            }

            // The gate codes are checked before the success test, in this order: the response
            // code, then Data.CloudErrorCode, then the message parsed as a number. So a gate code
            // wins even on a response that is otherwise successful.
            var responseBizCode = response.Code;
            if (IsGateBizCode(responseBizCode))
            {
                return SubmitOutcome.Error(responseBizCode.ToString());
            }

            if (TryMapGateCode(response.Data?.CloudErrorCode, out var mappedFromCloud))
            {
                return SubmitOutcome.Error(mappedFromCloud);
            }

            if (TryParseBizCode(response.Message, out var parsedMessageCode) && IsGateBizCode(parsedMessageCode))
            {
                return SubmitOutcome.Error(parsedMessageCode.ToString());
            }

            // Success needs IsSuccess, a Data body and an Id above 0. A response with Id 0 is a
            // failure even when IsSuccess is true.
            if (!response.IsSuccess || response.Data == null || response.Data.Id <= 0)
            {
                NLogHelper.LogWarn(LogModuleType.AiResize,
                    $"AiResize Submit 失败 code={response.Code} message={response.Message} " +
                    $"cloudCode={response.Data?.CloudErrorCode} id={response.Data?.Id}");
                if (IsGateBizCode(response.Code))
                {
                    return SubmitOutcome.Error(response.Code.ToString());
                }

                if (TryMapGateCode(response.Data?.CloudErrorCode, out var mappedOnFailure))
                {
                    return SubmitOutcome.Error(mappedOnFailure);
                }

                if (TryParseBizCode(response.Message, out var parsedMessageCodeAfterFailure)
                    && IsGateBizCode(parsedMessageCodeAfterFailure))
                {
                    return SubmitOutcome.Error(parsedMessageCodeAfterFailure.ToString());
                }

                // The last gate check parses CloudErrorMsg as a number; this source is only tried
                // on the failure branch.
                if (TryParseBizCode(response.Data?.CloudErrorMsg, out var parsedCloudMsgCode)
                    && IsGateBizCode(parsedCloudMsgCode))
                {
                    return SubmitOutcome.Error(parsedCloudMsgCode.ToString());
                }

                // Falls back to "failed" with the cloud error message, or else the response
                // message as text.
                return SubmitOutcome.Error(
                    "failed",
                    response.Data?.CloudErrorMsg ?? response.Message?.ToString());
            }

            // The positive numeric Id becomes the task id, and the SSE stream for it is built from
            // the platform host.
            var aigcId = response.Data.Id.ToString();
            var ssePath = $"v1/web-backend-service/aigc/resize/{aigcId}/sse";
            var absoluteSseUrl = BuildApisAbsoluteUrl(serverNode.PlatformHost, ssePath);
            var sseHeaders = BuildSseHeaders(serverNode);
            sseHeaders["Accept"] = "text/event-stream";
            sseHeaders.Remove("Content-Type");
            return SubmitOutcome.Success(aigcId, absoluteSseUrl, sseHeaders);
        }

        private async Task<AiResizeServiceResult> ApplyResultAsync(
            PlayListData playList,
            int sceneIndex,
            int canvasWidth,
            int canvasHeight,
            string polotnoJsonText,
            CancellationToken cancellationToken,
            IProgress<int> downloadProgress = null)
        {
            // A new N-format GUID gives each apply its own temporary file. The finally block
            // deletes it whether the import succeeded, failed or was cancelled, and a failed
            // delete is only logged.
            var jsonPath = CommonFolderHelper.GetTemplateAiPath($"{Guid.NewGuid():N}.json", "json");
            try
            {
                return await ApplyResultCoreAsync(
                        playList, sceneIndex, canvasWidth, canvasHeight,
                        polotnoJsonText, jsonPath, cancellationToken, downloadProgress)
                    .ConfigureAwait(false);
            }
            finally
            {
                try
                {
                    if (File.Exists(jsonPath))
                    {
                        File.Delete(jsonPath);
                    }
                }
                catch (Exception ex)
                {
                    NLogHelper.LogDebug(LogModuleType.AiResize, "AiResize 临时 JSON 清理失败（无害）: " + ex.Message);
                }
            }
        }

        private async Task<AiResizeServiceResult> ApplyResultCoreAsync(
            PlayListData playList,
            int sceneIndex,
            int canvasWidth,
            int canvasHeight,
            string polotnoJsonText,
            string jsonPath,
            CancellationToken cancellationToken,
            IProgress<int> downloadProgress = null)
        {
            try
            {
                // The folder is created if missing before writing. Any write error, cancellation
                // included, becomes import_failed rather than an exception.
                Directory.CreateDirectory(Path.GetDirectoryName(jsonPath)!);
                await File.WriteAllTextAsync(jsonPath, polotnoJsonText, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                NLogHelper.LogWarn(LogModuleType.AiResize, "AiResize 写结果 JSON 失败: " + ex.Message);
                return AiResizeServiceResult.Fail("import_failed", ex.Message);
            }

            // Download percent stages: 5 after the file write, 5..95 during import, 96 after
            // import, 98 after replace and 100 after save.
            downloadProgress?.Report(5);

            var fontCacheDir = CommonFolderHelper.GetTemplateAiFolder("font");
            var mediaCacheDir = CommonFolderHelper.GetTemplateAiFolder("image");
            // Persist and RegisterToMediaLibrary are false, so the import only builds a scene in
            // memory; saving happens through UpdatePlayList below.
            var importResult = await _transformService.ImportSceneFromJsonAsync(
                jsonPath,
                new ImportSceneFromJsonOptions
                {
                    OutputWidth = canvasWidth,
                    OutputHeight = canvasHeight,
                    Persist = false,
                    RegisterToMediaLibrary = false,
                    FontCacheDirectory = fontCacheDir,
                    MediaCacheDirectory = mediaCacheDir,
                    CancellationToken = cancellationToken,
                    Progress = new Progress<PolotnoTransformProgress>(p =>
                    {
                        // 5..95 区间
                        var mapped = Math.Clamp(5 + (int)(p.Percent * 0.90), 5, 95);
                        downloadProgress?.Report(mapped);
                    })
                })
                .ConfigureAwait(false);

            // A successful result without a scene is also treated as import_failed; the detail is
            // the error code, or else the message.
            if (!importResult.Success || importResult.Value?.Scene == null)
            {
                NLogHelper.LogWarn(LogModuleType.AiResize,
                    $"AiResize Import 失败 code={importResult.ErrorCode} msg={importResult.ErrorMessage}");
                return AiResizeServiceResult.Fail(
                    "import_failed",
                    importResult.ErrorCode ?? importResult.ErrorMessage);
            }
            downloadProgress?.Report(96);

            // Replaces the content of the page at sceneIndex in the in-memory playlist; false from
            // the scene core becomes failed/replace_failed.
            if (!_sceneCore.ReplacePageContent(playList, sceneIndex, importResult.Value.Scene, true))
            {
                return AiResizeServiceResult.Fail("failed", "replace_failed");
            }
            downloadProgress?.Report(98);

            // The whole playlist is saved through the PlayListService singleton. A false result is
            // save_failed, which keeps the JSON for a retry.
            if (!NormalSingleton<global::BLL.Program.PlayListService>.Instance.UpdatePlayList(playList))
            {
                return AiResizeServiceResult.Fail("save_failed");
            }

            downloadProgress?.Report(100);
            return AiResizeServiceResult.Ok();
        }

        /// <summary>
        /// Accepts a boxed int as it is; any other object is turned into text and parsed. For
        /// example, "60012" gives 60012 and true, while "abc" gives false with code 0.
        /// </summary>
        private static bool TryParseBizCode(object message, out int code)
        {
            code = 0;
            if (message == null)
            {
                return false;
            }

            if (message is int i)
            {
                code = i;
                return true;
            }

            var text = message.ToString();
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            return int.TryParse(text, out code);
        }

        /// <summary>
        /// Only maps values that parse to a gate code, and the result is the number as text. For
        /// example, " 60008 " maps to "60008", since int.TryParse allows surrounding white space,
        /// while "1001005" gives false with mapped empty.
        /// </summary>
        private static bool TryMapGateCode(string raw, out string mapped)
        {
            mapped = string.Empty;
            if (string.IsNullOrWhiteSpace(raw))
            {
                return false;
            }

            if (int.TryParse(raw, out var code) && IsGateBizCode(code))
            {
                mapped = code.ToString();
                return true;
            }

            return false;
        }

        private static bool IsGateBizCode(int code)
        {
            // Exactly three values count as gate codes: 60008, 60009 and 60012.
            return code is 60008 or 60009 or 60012;
        }

        private static bool IsVersionTooLowCode(string raw)
        {
            // Parses the wait's error message. Null or non-numeric text gives false, so only a
            // message equal to the number 60009 stops a job this way.
            return int.TryParse(raw, out var code) && code == 60009;
        }

        /// <summary>统一 APIS 绝对 URL。</summary>
        private static string BuildApisAbsoluteUrl(string platformHost, string resourcePath)
        {
            // A null host is passed on as an empty string.
            return CloudGatewayUrlBuilder.BuildPlatformApisUrl(platformHost ?? string.Empty, resourcePath);
        }

        /// <summary>
        /// A new dictionary is made on every call, so callers can change headers without affecting
        /// other requests. The authorization header is empty when there is no user token.
        /// </summary>
        private static Dictionary<string, string> BuildSseHeaders(ServerNode serverNode)
        {
            return new Dictionary<string, string>
            {
                ["Domain"] = serverNode.Node ?? string.Empty,
                ["Source"] = "brireria-pc",
                ["SourceApp"] = "brireria-pc",
                ["language"] = LanguageHelper.GetCurrentCloudLanguageTag(),
                ["authorization"] = CommonAppConfig.CloudUserInfo?.UserToken?.AccessToken ?? string.Empty,
                ["XTags"] = $"{{\"versionCode\":\"{CommonAppConfig.VersionCode}\",\"version\":\"{CommonAppConfig.VersionName}\"}}"
            };
        }

        /// <summary>
        /// Live state of one job. The identity fields are fixed at construction; every change and
        /// ToSnapshot go through _gate, so a snapshot never mixes two updates.
        /// </summary>
        private sealed class SessionEntry
        {
            private readonly object _gate = new object();

            public SessionEntry(string playlistUuid, int sceneIndex, string pageUuid)
            {
                PlaylistUuid = playlistUuid;
                SceneIndex = sceneIndex;
                PageUuid = pageUuid;
                // Each entry starts as Running with a UTC start time. Percent and StepIndex start
                // at 0.
                State = AiResizeSessionState.Running;
                StartedAtUtc = DateTime.UtcNow;
            }

            public string PlaylistUuid { get; }

            public int SceneIndex { get; }

            public string PageUuid { get; }

            public DateTime StartedAtUtc { get; }

            public string TaskId { get; private set; }

            public AiResizeSessionState State { get; private set; }

            public int Percent { get; private set; }

            public int StepIndex { get; private set; }

            public AiResizeUiPhase Phase { get; private set; }

            public string ErrorCode { get; private set; }

            public string ErrorMessage { get; private set; }

            public void SetTaskId(string taskId)
            {
                lock (_gate)
                {
                    TaskId = taskId;
                }
            }

            /// <summary>
            /// After MarkFailed or MarkSucceeded the update is ignored. Percent and phase follow
            /// each call, so the percent can drop, as the download reset to 0 does, while StepIndex
            /// only ever rises.
            /// </summary>
            public void UpdateProgress(int percent, int stepIndex, AiResizeUiPhase phase = AiResizeUiPhase.Running)
            {
                lock (_gate)
                {
                    if (State != AiResizeSessionState.Running)
                    {
                        return;
                    }

                    Phase = phase;
                    Percent = percent;
                    if (stepIndex > StepIndex)
                    {
                        StepIndex = stepIndex;
                    }
                }
            }

            /// <summary>
            /// Sets the final values the UI shows for a completed job: 100%, step 3 and the
            /// Downloading phase.
            /// </summary>
            public void MarkSucceeded()
            {
                lock (_gate)
                {
                    State = AiResizeSessionState.Succeeded;
                    Percent = 100;
                    StepIndex = 3;
                    Phase = AiResizeUiPhase.Downloading;
                    ErrorCode = null;
                    ErrorMessage = null;
                }
            }

            /// <summary>
            /// Applies whatever the current state is, so a cancel after success still turns the
            /// entry into Failed. Percent and StepIndex keep their last values.
            /// </summary>
            public void MarkFailed(string errorCode, string errorMessage)
            {
                lock (_gate)
                {
                    State = AiResizeSessionState.Failed;
                    ErrorCode = errorCode;
                    ErrorMessage = errorMessage;
                }
            }

            /// <summary>
            /// The snapshot built here does not set a page uuid; callers that need the page read
            /// PageUuid on the entry itself.
            /// </summary>
            public AiResizeSessionSnapshot ToSnapshot()
            {
                lock (_gate)
                {
                    return new AiResizeSessionSnapshot
                    {
                        PlaylistUuid = PlaylistUuid,
                        SceneIndex = SceneIndex,
                        State = State,
                        Percent = Percent,
                        StepIndex = StepIndex,
                        Phase = Phase,
                        TaskId = TaskId,
                        StartedAtUtc = StartedAtUtc,
                        ErrorCode = ErrorCode,
                        ErrorMessage = ErrorMessage
                    };
                }
            }
        }

        /// <summary>
        /// Result of both SubmitAsync and BuildSseTransportAsync. When Ok is true the id, URL and
        /// headers are set; otherwise only the error fields are.
        /// </summary>
        private sealed class SubmitOutcome
        {
            public bool Ok { get; private init; }

            public string AigcId { get; private init; }

            public string SseUrl { get; private init; }

            public IReadOnlyDictionary<string, string> SseHeaders { get; private init; }

            public string ErrorCode { get; private init; }

            public string ErrorMessage { get; private init; }

            public static SubmitOutcome Success(
                string aigcId,
                string sseUrl,
                IReadOnlyDictionary<string, string> headers)
                => new SubmitOutcome { Ok = true, AigcId = aigcId, SseUrl = sseUrl, SseHeaders = headers };

            /// <summary>
            /// With no message, the error message repeats the code, so callers always get a
            /// non-null message.
            /// </summary>
            public static SubmitOutcome Error(string code, string message = null)
                => new SubmitOutcome { Ok = false, ErrorCode = code, ErrorMessage = message ?? code };
        }
    }
}
