namespace Brireria.Base.Network.Http.Poll;

/// <summary>
/// 通用可取消轮询驱动：按 <paramref name="interval" /> 间隔反复调用
/// <paramref name="probeAsync" />，直到探测返回 <see langword="false" /> 或
/// <see cref="CancellationToken" /> 被触发。供业务侧将进度探测、任务状态探测
/// 接到 <see cref="Base.Network.Http.Interface.IHttpClient" /> 之上（不在组件内
/// 注入业务语义）。
/// </summary>
public static class CancellablePollLoop
{
    /// <param name="interval">两次探测之间的间隔。</param>
    /// <param name="probeAsync">每一轮执行的异步探测，返回
    /// <see langword="true" /> 表示继续轮询，返回 <see langword="false" />
    /// 表示终止。</param>
    /// <param name="cancellationToken">外部取消令牌。</param>
    /// <exception cref="OperationCanceledException">调用方取消时抛出。</exception>
    /// <exception cref="ArgumentNullException"><paramref name="probeAsync" /> 为 <see langword="null" />。</exception>
    public static async Task RunAsync(TimeSpan interval,
                                      Func<CancellationToken, Task<bool>> probeAsync,
                                      CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(probeAsync);

        while (true)
        {
            // Checked before each probe, so a token that is already cancelled never runs the
            // probe.
            cancellationToken.ThrowIfCancellationRequested();

            // The first probe runs at once, with no initial delay.
            var shouldContinue = await probeAsync(cancellationToken).ConfigureAwait(false);
            if (!shouldContinue)
            {
                break;
            }

            // Throws before waiting if cancellation arrived while the probe ran.
            cancellationToken.ThrowIfCancellationRequested();
            // A zero interval loops without waiting. A negative value other than -1 ms makes
            // Task.Delay throw.
            await Task.Delay(interval, cancellationToken).ConfigureAwait(false);
        }
    }
}
