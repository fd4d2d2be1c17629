/*
 * Waits for one AI resize job by polling its status at a fixed interval while reading a
 * server-sent event stream in parallel; the stream only drives progress. Polling alone decides the
 * outcome: status 5 with JSON gives success, status 6 gives failure, and cancellation of the
 * caller's token gives canceled. Both sources report through one wrapper that keeps the reported
 * step from going backwards. When the wait ends, the linked token stops the event stream, which is
 * left to finish on its own and is only logged if it faults.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Brireria.Base.Log;
using Brireria.Base.Network.Http.Interface;
using Brireria.Base.Network.Http.Sse;

namespace Brireria.Core.TemplateAi
{
    /// <summary>
    /// SSE 进度 + 状态轮询，直至 COMPLETED(5) 或 FAILED(6)。
    /// </summary>
    public sealed class AiResizeWaitCore : IAiResizeWaitCore
    {
        /// <summary>状态轮询间隔（2 秒）。</summary>
        public static readonly TimeSpan DefaultPollInterval = TimeSpan.FromSeconds(2);

        private readonly ISseClient _sseClient;
        private readonly IAiResizeStatusQuery _statusQuery;
        private readonly TimeSpan _pollInterval;

        /// <summary>
        /// A null pollInterval selects the two-second default; any other value is used as given.
        /// </summary>
        public AiResizeWaitCore(ISseClient sseClient, IAiResizeStatusQuery statusQuery, TimeSpan? pollInterval = null)
        {
            _sseClient = sseClient ?? throw new ArgumentNullException(nameof(sseClient));
            _statusQuery = statusQuery ?? throw new ArgumentNullException(nameof(statusQuery));
            _pollInterval = pollInterval ?? DefaultPollInterval;
        }

        public async Task<AiResizeWaitResult> WaitUntilTerminalAsync(
            string aigcId,
            string sseUrl,
            IReadOnlyDictionary<string, string> sseHeaders,
            IProgress<AiResizeStepProgress> progress,
            CancellationToken cancellationToken)
        {
            if (string.IsNullOrWhiteSpace(aigcId))
            {
                return AiResizeWaitResult.Fail("invalid_aigc_id");
            }

            // The linked source lets this method stop the event stream on its own exit without
            // canceling the caller's token.
            using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            var token = linkedCts.Token;
            // Highest step index forwarded so far, shared by the SSE and polling reports.
            int peakStep = 0;
            // 原子合并 progress 回调：防止 SSE 回调线程与轮询回调并发乱序。
            IProgress<AiResizeStepProgress> monotonicProgress = progress == null
                ? null
                : new Progress<AiResizeStepProgress>(p =>
                {
                    int seen;
                    // Compare-and-swap loop run inside the Progress<T> handler: a report below the
                    // current peak is dropped, while an equal or higher one raises the peak and is
                    // forwarded; e.g. after step 2, a later step-1 report from polling is
                    // discarded but another step-2 message still passes.
                    do
                    {
                        seen = Volatile.Read(ref peakStep);
                        if (p.StepIndex < seen)
                        {
                            return;
                        }
                    }
                    while (Interlocked.CompareExchange(ref peakStep, p.StepIndex, seen) != seen);
                    progress.Report(p);
                });
            // Started without awaiting, so it runs alongside the polling loop until the linked
            // token is canceled or the stream ends.
            var sseTask = RunSseProgressAsync(sseUrl, sseHeaders, monotonicProgress, token);

            try
            {
                // The loop watches the caller's token, not the linked one, so only caller
                // cancellation ends it; the status query also uses the caller's token.
                while (!cancellationToken.IsCancellationRequested)
                {
                    AiResizeStatusSnapshot snap = null;
                    try
                    {
                        snap = await _statusQuery.QueryStatusAsync(aigcId, cancellationToken).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException)
                    {
                        // Cancellation propagates as an exception; any other query failure is
                        // logged, and the loop waits and retries.
                        throw;
                    }
                    catch (Exception ex)
                    {
                        NLogHelper.LogWarn(LogModuleType.AiResize, $"AiResizeWait status 查询异常 id={aigcId}: {ex.Message}");
                    }

                    if (snap != null)
                    {
                        // Status 5 without JSON text does not count as finished: it maps to step 3
                        // and polling continues.
                        if (snap.Status == 5
                            && !string.IsNullOrWhiteSpace(snap.PolotnoJsonText))
                        {
                            monotonicProgress?.Report(new AiResizeStepProgress(3, "done"));
                            linkedCts.Cancel();
                            return AiResizeWaitResult.Success(snap.PolotnoJsonText);
                        }

                        if (snap.Status == 6)
                        {
                            linkedCts.Cancel();
                            // Without an error code the failure message is "status_6".
                            return AiResizeWaitResult.Fail(snap.ErrorCode ?? "status_6");
                        }

                        var mapped = MapStatusToStep(snap.Status);
                        monotonicProgress?.Report(new AiResizeStepProgress(mapped, $"status={snap.Status}"));
                    }

                    try
                    {
                        await Task.Delay(_pollInterval, cancellationToken).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException)
                    {
                        // Cancellation during the delay becomes a Canceled result instead of an
                        // exception.
                        linkedCts.Cancel();
                        return AiResizeWaitResult.Canceled();
                    }
                }

                linkedCts.Cancel();
                return AiResizeWaitResult.Canceled();
            }
            finally
            {
                try
                {
                    linkedCts.Cancel();
                }
                catch
                {
                    // ignore
                }

                // The SSE task is not awaited, so returning does not wait for the stream to close;
                // the continuation only logs a fault.
                _ = sseTask.ContinueWith(static t =>
                {
                    if (t.IsFaulted)
                    {
                        NLogHelper.LogWarn(LogModuleType.AiResize, $"AiResizeWait SSE 结束异常: {t.Exception?.GetBaseException().Message}");
                    }
                }, TaskScheduler.Default);
            }
        }

        private async Task RunSseProgressAsync(
            string sseUrl,
            IReadOnlyDictionary<string, string> headers,
            IProgress<AiResizeStepProgress> progress,
            CancellationToken cancellationToken)
        {
            // Without a URL the stream is never opened and only polling reports progress; without
            // a progress sink nothing is reported at all.
            if (string.IsNullOrWhiteSpace(sseUrl) || progress == null)
            {
                return;
            }

            try
            {
                await foreach (var ev in _sseClient.ReadEventsAsync(sseUrl, headers, cancellationToken, TimeSpan.FromMinutes(5))
                                   .ConfigureAwait(false))
                {
                    var step = AiResizeSseStepMapper.TryMap(ev);
                    if (step.HasValue)
                    {
                        // The event type serves as the message.
                        progress.Report(new AiResizeStepProgress(step.Value, ev.EventType));
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // ignore
            }
            catch (Exception ex)
            {
                // A stream failure is only logged, and the polling loop keeps running.
                NLogHelper.LogWarn(LogModuleType.AiResize, $"AiResizeWait SSE 断线/失败（继续轮询 status）: {ex.Message}");
            }
        }

        private static int MapStatusToStep(int status)
        {
            // Statuses of 1 or lower map to 0, 2 to 1, 3 and 4 to 2, and every other value,
            // including 5 without JSON, to 3.
            if (status <= 1)
            {
                return 0;
            }

            if (status == 2)
            {
                return 1;
            }

            if (status is 3 or 4)
            {
                return 2;
            }

            return 3;
        }
    }
}
