/*
 * Reads the screen's power state through a caller-supplied delegate and calls the capture delegate
 * only when the state is open. Cancellation and the optional isCurrent check run before the first
 * call and again after each await, so a cancelled or superseded request throws instead of
 * returning stale data. A closed screen yields (null, true); a capture yields (data, false).
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Brireria.Bll.Device
{
    /// <summary>
    /// 仅依赖于电源状态读取与截图委托，避免测试把 DVR 截图图标解码等无关运行时拉入。
    /// </summary>
    public static class ScreenShotPowerGuard
    {
        public static async Task<(byte[] data, bool closed)> CaptureAsync(
            Func<CancellationToken, Task<string>> readPowerState,
            Func<CancellationToken, Task<byte[]>> capture,
            CancellationToken cancellationToken,
            Func<bool> isCurrent = null)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (isCurrent != null && !isCurrent())
                throw new OperationCanceledException("截图任务已取消或被替换", cancellationToken);

            string state = await readPowerState(cancellationToken).ConfigureAwait(false);
            // The token or isCurrent may change while the power read is awaited, so both are
            // checked again before acting on its result.
            cancellationToken.ThrowIfCancellationRequested();
            if (isCurrent != null && !isCurrent())
                throw new OperationCanceledException("截图任务已取消或被替换", cancellationToken);

            // When the state is CLOSE, the capture delegate is never called.
            if (IsClosed(state))
                return (null, true);

            var data = await capture(cancellationToken).ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            if (isCurrent != null && !isCurrent())
                throw new OperationCanceledException("截图任务已取消或被替换", cancellationToken);
            return (data, false);
        }

        private static bool IsClosed(string state)
        {
            // Matching is exact and case-sensitive: "open", an empty string or null throws rather
            // than being read as open, so an unconfirmed state never leads to a capture.
            switch (state)
            {
                case "CLOSE": return true;
                case "OPEN": return false;
                default: throw new InvalidOperationException("无法确认屏幕电源状态: " + (state ?? "null"));
            }
        }
    }
}
