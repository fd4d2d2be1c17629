/*
 * Provides one process-wide HttpClient and a streaming download that writes a response body to a
 * file, giving up when no data arrives within DownloadIdleTimeout.
 */
using System.Net.Http;

namespace Brireria.Core.Program.PolotnoImport.Font;

/// <summary>跨合成复用 HttpClient。</summary>
public static class SharedHttp
{
    /// <summary>
    /// 下载过程中连续无数据超过此时限即放弃并降级默认字体，避免无网络环境下长时间卡住。
    /// 超时后已下载的临时文件会被删除。
    /// </summary>
    public static readonly TimeSpan DownloadIdleTimeout = TimeSpan.FromSeconds(15);

    public static async Task DownloadToFileAsync(
        HttpClient http,
        string url,
        string filePath,
        CancellationToken cancellationToken)
    {
        // The file is created before the request, so it exists even when the request fails.
        await using var fs = new FileStream(filePath, FileMode.Create, FileAccess.Write, FileShare.None);
        using var response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
            .ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);

        var buffer = new byte[81920];
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // A new linked token per read makes the limit measure idle time, not total time: each
            // chunk restarts the 15-second window, and cancelling the caller's token still cancels
            // the read.
            using var idleCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            idleCts.CancelAfter(DownloadIdleTimeout);
            int read;
            try
            {
                read = await stream.ReadAsync(buffer.AsMemory(0, buffer.Length), idleCts.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                // A cancellation the caller didn't request can only come from the idle timer, so
                // it is reported as a timeout.
                throw new TimeoutException(
                    $"下载空闲超时（>{DownloadIdleTimeout.TotalSeconds:0}s 无数据） url={url}");
            }

            // A zero-byte read marks the end of the stream.
            if (read == 0)
                break;
            await fs.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
        }
    }

    public static readonly HttpClient Client = new()
    {
        Timeout = TimeSpan.FromMinutes(2),
    };
}
