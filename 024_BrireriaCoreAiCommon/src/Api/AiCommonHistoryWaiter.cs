/*
 * Waits for a cloud history record to reach a final state by polling the gateway at a fixed
 * interval. An optional SSE stream runs on a background task and can report progress earlier than
 * polling. Both paths map cloud steps to local steps with the same mapping function. They update
 * one shared current step under a lock and report through one progress emitter that drops repeated
 * poll updates. Only the poll loop decides the outcome: status 5 is success, status 6 is a mapped
 * error, and a 401 or ten poll errors in a row end with that error. When polling stops for any
 * reason, the linked token is cancelled and the SSE task is awaited before the method returns.
 */
using Brireria.Base.Log;
using Brireria.Base.Network.Http.Poll;
using Brireria.Base.Network.Http.Sse;
using Brireria.Core.AiCommon.Error;
using Brireria.Core.AiCommon.Model;
using Brireria.Core.AiCommon.Progress;

namespace Brireria.Core.AiCommon.Api;

/// <summary>
/// 美化历史等待：SSE 优先，轮询作为状态真相与兜底。
/// </summary>
public sealed class AiCommonHistoryWaiter
{
    /// <summary>
    /// Starting value for both the shared current step and the last emitted step, before any
    /// progress arrives.
    /// </summary>
    private const int CloudPhaseStartLocalStep = 1;

    /// <summary>默认轮询间隔。</summary>
    public static readonly TimeSpan DefaultPollInterval = TimeSpan.FromSeconds(2);

    private readonly AiCommonGateway _gateway;
    private readonly AiCommonSseOpen? _sseOpen;
    /// <summary>
    /// Takes a cloud step name and a cloud step index and returns a local step. A null, zero or
    /// negative result leaves the current step unchanged, because ApplyEmitStep only applies values
    /// above 0.
    /// </summary>
    private readonly Func<string?, int?, int?> _mapCloudStepToLocal;
    private readonly TimeSpan _pollInterval;

    public AiCommonHistoryWaiter(
        AiCommonGateway gateway,
        AiCommonSseOpen? sseOpen = null,
        Func<string?, int?, int?>? mapCloudStepToLocal = null,
        TimeSpan? pollInterval = null)
    {
        _gateway = gateway ?? throw new ArgumentNullException(nameof(gateway));
        _sseOpen = sseOpen;
        // Without a custom mapper, the SSE parser's beautify mapping is used, so SSE frames and
        // poll records map the same way.
        _mapCloudStepToLocal = mapCloudStepToLocal ?? AiCommonSseEventParser.MapBeautifyCloudStepToLocal;
        _pollInterval = pollInterval ?? DefaultPollInterval;
    }

    /// <summary>
    /// 在 <paramref name="cancellationToken"/> 取消或到达终态时结束；轮询结束后主动断开 SSE。
    /// </summary>
    public async Task<AiCommonHistoryWaitResult> WaitAsync(
        long historyId,
        Action<AiCommonStepProgress>? onProgress = null,
        CancellationToken cancellationToken = default)
    {
        NLogHelper.LogInfo(
            LogModuleType.AiBeautify,
            $"【AiBeautify】HistoryWait start hid={historyId} sse={(_sseOpen is not null)} pollMs={_pollInterval.TotalMilliseconds:0}");

        var stepGate = new object();
        var currentStep = CloudPhaseStartLocalStep;
        string? lastEmittedSubtitle = null;
        int lastEmittedStep = CloudPhaseStartLocalStep;
        var sseFrameCount = 0;
        var sseProgressCount = 0;
        var pollCount = 0;

        // Emits progress to the caller and the log. Poll updates whose step and subtitle both
        // match the last emission are dropped. SSE updates are always emitted, even when nothing
        // changed.
        void EmitProgress(int step, string? subtitle, string source)
        {
            var subtitleChanged = !string.Equals(subtitle, lastEmittedSubtitle, StringComparison.Ordinal);
            // Example: the last emission was step 3 with subtitle "A". A poll giving step 3 and
            // "A" returns here. An SSE frame giving step 3 and "A" is still passed to onProgress.
            if (step == lastEmittedStep && !subtitleChanged && source == "poll")
            {
                return;
            }

            lastEmittedStep = step;
            if (subtitleChanged)
            {
                lastEmittedSubtitle = subtitle;
            }

            NLogHelper.LogInfo(
                LogModuleType.AiBeautify,
                $"【AiBeautify】HistoryWait progress hid={historyId} src={source} step={step} subtitle={subtitle}");
            onProgress?.Invoke(new AiCommonStepProgress
            {
                StepIndex = step,
                Subtitle = subtitle,
                Mode = AiCommonStepProgressMode.Running,
            });
        }

        // Merges a mapped step into currentStep under stepGate, because the SSE task and the poll
        // loop both call it. The merge goes through AiCommonStepProgress.ApplyStepIndex. The
        // method returns the resulting step, or the unchanged step when mapped is null or not
        // above 0.
        int ApplyEmitStep(int? mapped)
        {
            lock (stepGate)
            {
                if (mapped is > 0)
                {
                    currentStep = AiCommonStepProgress.ApplyStepIndex(currentStep, mapped.Value);
                }

                return currentStep;
            }
        }

        // A linked source lets the finally block stop the SSE task when polling ends, without
        // cancelling the caller's token.
        using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        var token = linkedCts.Token;

        Task? sseTask = null;
        if (_sseOpen is not null)
        {
            NLogHelper.LogInfo(
                LogModuleType.AiBeautify,
                $"【AiBeautify】HistoryWait SSE task schedule hid={historyId}");
            // The task is started with CancellationToken.None, so it always runs and its own catch
            // blocks handle cancellation. The stream itself stops through the linked token.
            sseTask = Task.Run(async () =>
            {
                NLogHelper.LogInfo(
                    LogModuleType.AiBeautify,
                    $"【AiBeautify】HistoryWait SSE task enter hid={historyId}");
                try
                {
                    // Every frame is counted and logged. Only frames parsed as Progress with a
                    // payload change the step or reach onProgress.
                    await foreach (var ev in _sseOpen(historyId, token).ConfigureAwait(false))
                    {
                        token.ThrowIfCancellationRequested();
                        sseFrameCount++;
                        var eventType = ev.EventType ?? string.Empty;
                        var parsed = AiCommonSseEventParser.Parse(ev, _mapCloudStepToLocal);
                        NLogHelper.LogDebug(
                            LogModuleType.AiBeautify,
                            $"【AiBeautify】HistoryWait SSE frame hid={historyId} n={sseFrameCount} event={eventType} kind={parsed.Kind} mappedStep={parsed.Progress?.StepIndex} dataLen={ev.Data?.Length ?? 0} data={ev.Data}");
                        if (parsed.Kind == AiCommonSseSignalKind.Progress && parsed.Progress is not null)
                        {
                            var step = ApplyEmitStep(parsed.Progress.StepIndex);
                            sseProgressCount++;
                            EmitProgress(step, parsed.Progress.Subtitle, "sse");
                        }
                    }

                    NLogHelper.LogInfo(
                        LogModuleType.AiBeautify,
                        $"【AiBeautify】HistoryWait SSE stream end hid={historyId} frames={sseFrameCount} progress={sseProgressCount}");
                }
                catch (OperationCanceledException)
                {
                    NLogHelper.LogInfo(
                        LogModuleType.AiBeautify,
                        $"【AiBeautify】HistoryWait SSE cancelled hid={historyId} frames={sseFrameCount} progress={sseProgressCount}");
                }
                catch (Exception ex)
                {
                    NLogHelper.LogError(
                        LogModuleType.AiBeautify,
                        $"【AiBeautify】HistoryWait SSE degraded hid={historyId} frames={sseFrameCount}: {ex.Message}",
                        ex);
                }
            }, CancellationToken.None);
        }
        else
        {
            NLogHelper.LogInfo(
                LogModuleType.AiBeautify,
                $"【AiBeautify】HistoryWait SSE disabled hid={historyId}");
        }

        AiCommonHistoryWaitResult? terminal = null;
        try
        {
            // Counts consecutive failed polls. It is reset by any response without an error,
            // including one with a null record.
            var pollErrorStreak = 0;
            await CancellablePollLoop.RunAsync(
                _pollInterval,
                async ct =>
                {
                    // In this callback, returning true keeps polling. Every false return is paired
                    // with setting terminal.
                    pollCount++;
                    var (record, err) = await _gateway.GetHistoryStatusAsync(historyId, ct).ConfigureAwait(false);
                    if (err is not null)
                    {
                        // A 401 ends the wait at once and does not count toward the error streak.
                        if (err.Code == AiCommonCloudHttpCodes.Http401)
                        {
                            NLogHelper.LogInfo(
                                LogModuleType.AiBeautify,
                                $"【AiBeautify】HistoryWait poll auth-fail terminal hid={historyId} n={pollCount} code={err.Code}");
                            terminal = new AiCommonHistoryWaitResult { Error = err };
                            return false;
                        }

                        pollErrorStreak++;
                        NLogHelper.LogDebug(
                            LogModuleType.AiBeautify,
                            $"【AiBeautify】HistoryWait poll hid={historyId} n={pollCount} error={err.Code} streak={pollErrorStreak}/{10}");
                        // Example: nine errors followed by a good response reset the streak to 0.
                        // Ten errors in a row end the wait with the tenth error.
                        if (pollErrorStreak >= 10)
                        {
                            NLogHelper.LogWarn(
                                LogModuleType.AiBeautify,
                                $"【AiBeautify】HistoryWait poll error-streak terminal hid={historyId} n={pollCount} streak={pollErrorStreak}");
                            terminal = new AiCommonHistoryWaitResult { Error = err };
                            return false;
                        }

                        return true;
                    }

                    pollErrorStreak = 0;

                    // A missing record is treated as not yet available, and polling continues.
                    if (record is null)
                    {
                        NLogHelper.LogDebug(
                            LogModuleType.AiBeautify,
                            $"【AiBeautify】HistoryWait poll hid={historyId} n={pollCount} record=null");
                        return true;
                    }

                    NLogHelper.LogInfo(
                        LogModuleType.AiBeautify,
                        $"【AiBeautify】HistoryWait poll hid={historyId} n={pollCount} status={record.Status} err={record.ErrorCode} step={record.ProgressStepName} cloudIdx={record.ProgressCloudStepIndex} sseFrames={sseFrameCount} sseProgress={sseProgressCount}");

                    // Progress is only reported for statuses other than 5 and 6. It is emitted
                    // when the mapping gives a step above 0 or when the narration is not blank.
                    // The narration becomes the subtitle.
                    if (record.Status is not 5
                        and not 6)
                    {
                        var mapped = _mapCloudStepToLocal(
                            record.ProgressStepName,
                            record.ProgressCloudStepIndex);
                        var step = ApplyEmitStep(mapped);
                        if ((mapped is > 0) || !string.IsNullOrWhiteSpace(record.ProgressNarration))
                        {
                            EmitProgress(step, record.ProgressNarration, "poll");
                        }
                    }

                    if (record.Status == 5)
                    {
                        terminal = new AiCommonHistoryWaitResult { Record = record };
                        return false;
                    }

                    if (record.Status == 6)
                    {
                        // A missing error code falls back to -999 before it is mapped to an error.
                        var code = record.ErrorCode ?? -999;
                        terminal = new AiCommonHistoryWaitResult
                        {
                            Record = record,
                            Error = AiCommonErrorPolicy.Map(code, null),
                        };
                        return false;
                    }

                    return true;
                },
                token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            NLogHelper.LogInfo(
                LogModuleType.AiBeautify,
                $"【AiBeautify】HistoryWait poll cancelled hid={historyId} polls={pollCount} sseFrames={sseFrameCount}");
            // Caller cancellation is rethrown, but only after the finally block has stopped and
            // awaited the SSE task.
            throw;
        }
        finally
        {
            // Cancelling ends the SSE loop. Awaiting it afterwards means no SSE progress callback
            // from that task can run once WaitAsync has returned.
            linkedCts.Cancel();
            if (sseTask is not null)
            {
                try
                {
                    await sseTask.ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    NLogHelper.LogDebug(
                        LogModuleType.AiBeautify,
                        $"【AiBeautify】HistoryWait SSE join: {ex.Message}");
                }
            }
        }

        // terminal stays null only if the poll loop returns without any callback setting it. That
        // case is reported as a -999 "history-wait-no-terminal" error instead of being thrown.
        if (terminal is not null)
        {
            NLogHelper.LogInfo(
                LogModuleType.AiBeautify,
                $"【AiBeautify】HistoryWait terminal hid={historyId} success={terminal.IsSuccess} code={terminal.Error?.Code}");
            return terminal;
        }

        NLogHelper.LogInfo(
            LogModuleType.AiBeautify,
            $"【AiBeautify】HistoryWait no terminal hid={historyId}");
        return new AiCommonHistoryWaitResult
        {
            Error = AiCommonErrorPolicy.Map(-999, "history-wait-no-terminal"),
        };
    }
}
