/*
 * Streams an HTTP GET response body into a local file and reports the status code and path. The
 * constructors decide whether the instance owns its HttpClient, and Dispose releases the client
 * only in that case. DownloadAsync checks its arguments, creates the target folder, sends the
 * request, and writes the file only for a success status.
 */
namespace Brireria.Base.Network.Http.Download;

/// <summary>
/// 对 URL 发起下载处理。
/// </summary>
public sealed class UrlFileDownloader : IDisposable
{
    private readonly HttpClient _httpClient;
    private readonly bool _disposeHttpClient;

    /// <summary>
    /// The caller keeps ownership of an injected client, so Dispose leaves it open.
    /// </summary>
    public UrlFileDownloader(HttpClient httpClient)
    {
        _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        _disposeHttpClient = false;
    }

    public UrlFileDownloader(HttpMessageHandler handler, bool disposeHandler = true)
    {
        ArgumentNullException.ThrowIfNull(handler);
        _httpClient = new HttpClient(handler, disposeHandler);
        _disposeHttpClient = true;
    }

    public UrlFileDownloader()
        : this(new HttpClientHandler(), true)
    {
    }

    /// <summary>
    /// GET 请求并将响应体写入本地文件（覆盖已有文件）。
    /// </summary>
    public async Task<UrlDownloadResult> DownloadAsync(string url,
        string localFilePath,
        IReadOnlyDictionary<string, string>? headers = null,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(url))
            throw new ArgumentException("url 不能为空", nameof(url));
        if (string.IsNullOrWhiteSpace(localFilePath))
            throw new ArgumentException("localFilePath 不能为空", nameof(localFilePath));

        // For a bare name such as "a.zip" the directory part is empty and nothing is created.
        var dir = Path.GetDirectoryName(localFilePath);
        if (!string.IsNullOrWhiteSpace(dir))
            Directory.CreateDirectory(dir);

        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        if (headers != null)
        {
            foreach (var kv in headers)
            {
                // Blank header names are skipped, and any header the request collection refuses is
                // dropped silently because the TryAdd result is ignored.
                if (!string.IsNullOrWhiteSpace(kv.Key))
                    request.Headers.TryAddWithoutValidation(kv.Key, kv.Value);
            }
        }

        // ResponseHeadersRead returns as soon as the headers arrive, so the body is streamed to
        // disk rather than buffered in memory.
        using var response = await _httpClient.SendAsync(
            request,
            HttpCompletionOption.ResponseHeadersRead,
            cancellationToken).ConfigureAwait(false);

        var status = (int)response.StatusCode;
        // On a failure status no file is opened, so an existing file at the path is left as it
        // was.
        if (!response.IsSuccessStatusCode)
        {
            return new UrlDownloadResult
            {
                StatusCode = status,
                IsSuccess = false,
                LocalPath = localFilePath
            };
        }

        // FileMode.Create truncates any existing file; if the copy fails or is cancelled, the
        // partly written file remains.
        await using (var network = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false))
        await using (var file = new FileStream(localFilePath, FileMode.Create, FileAccess.Write, FileShare.None, 81920, useAsync: true))
        {
            await network.CopyToAsync(file, cancellationToken).ConfigureAwait(false);
        }

        return new UrlDownloadResult
        {
            StatusCode = status,
            IsSuccess = true,
            LocalPath = localFilePath
        };
    }

    public void Dispose()
    {
        if (_disposeHttpClient)
            _httpClient.Dispose();
    }
}

public sealed class UrlDownloadResult
{
    public int StatusCode { get; init; }
    public bool IsSuccess { get; init; }
    public string LocalPath { get; init; } = string.Empty;
}
