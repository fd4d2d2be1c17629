/*
 * Wraps one injected HttpClient and turns network, timeout and parse failures into a status code
 * and message on an HttpResponseData<T> instead of exceptions. The callback and Task-returning
 * verb methods lead to the private Request overloads. These append query parameters and run
 * ExecuteRequest, but send GETs through CheckHasRequesting so identical in-flight GETs share one
 * task via the static pending map. Download and Upload move files between disk and server with
 * progress callbacks, and downloads land in a .tmp file that is renamed into place after the copy.
 * Static helpers build query strings, content, headers and timeout token sources.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Brireria.Base.Log;
using Brireria.Base.Network.Http.Interface;
using Brireria.Base.Uitls;
using System.Net.Http.Headers;
using System.Text;
using Brireria.Base.Utils.Helper;
using System.Collections.Concurrent;

namespace Brireria.Base.Network.Http;

/// <summary>
/// HttpClient 实现
/// </summary>
public class NetHttpClient : IHttpClient
{
    /// <summary>
    /// 正在执行的 GET 请求缓存，用于合并相同的请求
    /// </summary>
    private static readonly ConcurrentDictionary<string, object> _pendingGetRequests = new();

    /// <summary>
    /// Supplied through the constructor and used for every request; nothing in this class disposes
    /// it, so its lifetime and settings belong to whoever created it.
    /// </summary>
    private readonly HttpClient _httpClient;

    /// <summary>
    /// 构造函数
    /// </summary>
    public NetHttpClient(HttpClient httpClient)
    {
        _httpClient = httpClient;
    }

    /// <summary>
    /// Fire-and-forget: RequestAsync is not awaited, so this returns before the request is sent and
    /// the callback receives the result later; no cancellation token can be passed on this path.
    /// </summary>
    public void GetAsync<T>(string url, Dictionary<string, string> headers, Dictionary<string, string> parameter, object content,
         HttpResponseCallback<T> httpCallback, TimeSpan? timeout = null)
    {
        RequestAsync(HttpMethod.Get, url, headers, parameter, content, httpCallback, timeout);
    }

    /// <summary>
    /// Awaitable form of GetAsync: the returned task completes only after the callback has run, and
    /// the request still goes through GET sharing.
    /// </summary>
    public async Task GetAsyncV2<T>(string url, Dictionary<string, string> headers, Dictionary<string, string> parameter, object content,
        HttpResponseCallback<T> httpCallback, TimeSpan? timeout = null)
    {
        var result = await Request<T>(HttpMethod.Get, url, headers, parameter, content, timeout);
        httpCallback.Invoke(result);
    }

    /// <summary>
    /// Same fire-and-forget path as GetAsync but with POST; a non-null content object becomes a
    /// JSON body in SetHttpRequestMessage.
    /// </summary>
    public void PostAsync<T>(string url, Dictionary<string, string> headers, Dictionary<string, string> parameter, object content,
        HttpResponseCallback<T> httpCallback, TimeSpan? timeout = null)
    {
        RequestAsync(HttpMethod.Post, url, headers, parameter, content, httpCallback, timeout);
    }

    public void PutAsync<T>(string url, Dictionary<string, string> headers, Dictionary<string, string> parameter, object content,
        HttpResponseCallback<T> httpCallback, TimeSpan? timeout = null)
    {
        RequestAsync(HttpMethod.Put, url, headers, parameter, content, httpCallback, timeout);
    }

    public void DeleteAsync<T>(string url, Dictionary<string, string> headers, Dictionary<string, string> parameter, object content,
        HttpResponseCallback<T> httpCallback, TimeSpan? timeout = null)
    {
        RequestAsync(HttpMethod.Delete, url, headers, parameter, content, httpCallback, timeout);
    }

    /// <summary>
    /// The delegate blocks on Download via .Result, choosing the overload that takes a cancellation
    /// token, and the continuation passes the result to the callback only when one was given. Where
    /// the delegate runs is left to TaskAsyncHelper.Run.
    /// </summary>
    public void DownloadAsync<T>(string url, Dictionary<string, string> headers, string localPath, string remotePath, HttpProgressCallback progressAction, HttpResponseCallback<T> httpCallback, TimeSpan? timeout = null, CancellationToken? cancellationToken = null)
    {
        TaskAsyncHelper.Run(() => this.Download<T>(url, headers, localPath, remotePath, progressAction, timeout, cancellationToken).Result, result => { httpCallback?.Invoke(result); });
    }

    public void UploadAsync<T>(string url, Dictionary<string, string> header, string localPath, string remotePath, HttpProgressCallback progressAction, HttpResponseCallback<T> httpCallback, TimeSpan? timeout = null, CancellationToken? cancellationToken = null)
    {
        // Same pattern as DownloadAsync; a missing or busy local file reaches the callback as a
        // FileError result rather than as an exception.
        TaskAsyncHelper.Run(() => this.Upload<T>(url, header, localPath, remotePath, progressAction, timeout, cancellationToken).Result, result => { httpCallback?.Invoke(result); });
    }

    public void RequestInterceptor()
    {
    }

    public void ResponseInterceptor()
    {
    }

    /// <summary>
    /// Get
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="url"></param>
    /// <param name="headers"></param>
    /// <param name="parameter"></param>
    /// <param name="content"></param>
    /// <param name="timeout"></param>
    /// <returns></returns>
    public Task<HttpResponseData<T>> Get<T>(
        string url,
        Dictionary<string, string>? headers,
        Dictionary<string, string>? parameter,
        object content,
        TimeSpan? timeout = null)
    {
        // GETs from here go through request sharing, so a concurrent call with the same URL,
        // headers, content and T awaits the same task and receives the same HttpResponseData
        // instance.
        return Request<T>(HttpMethod.Get, url, headers, parameter, content, timeout);
    }

    /// <summary>
    /// Get
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="url"></param>
    /// <param name="headers"></param>
    /// <param name="parameter"></param>
    /// <param name="content"></param>
    /// <param name="timeout"></param>
    /// <returns></returns>
    public Task<HttpResponseData<T>> Get<T>(
        string url,
        Dictionary<string, string>? headers,
        List<string>? parameter,
        object content,
        TimeSpan? timeout = null)
    {
        // Takes query parameters as ready-made "key=value" strings joined with "&"; unlike the
        // dictionary overload, a list can hold repeated keys and keeps the given order.
        return Request<T>(HttpMethod.Get, url, headers, parameter, content, timeout);
    }

    /// <summary>
    /// Post
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="url"></param>
    /// <param name="content"></param>
    /// <param name="timeout"></param>
    /// <returns></returns>
    public Task<HttpResponseData<T>> Post<T>(
        string url,
        Dictionary<string, string>? headers,
        Dictionary<string, string>? parameter,
        object? content,
        TimeSpan? timeout = null,
        CancellationToken? cancellationToken = null,
        bool logPayload = true)
    {
        // With logPayload false, ExecuteRequest logs "[REDACTED]" instead of the request and
        // response bodies; header values are masked either way.
        return Request<T>(HttpMethod.Post, url, headers, parameter, content, timeout, cancellationToken, logPayload);
    }

    /// <summary>
    /// Put
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="url"></param>
    /// <param name="headers"></param>
    /// <param name="parameter"></param>
    /// <param name="content"></param>
    /// <param name="timeout"></param>
    /// <returns></returns>
    public Task<HttpResponseData<T>> Put<T>(
        string url,
        Dictionary<string, string>? headers,
        Dictionary<string, string>? parameter,
        object content,
        TimeSpan? timeout = null,
        CancellationToken? cancellationToken = null)
    {
        // Besides Post, this is the only verb helper that forwards a cancellation token, which
        // ExecuteRequest links with the timeout.
        return Request<T>(HttpMethod.Put, url, headers, parameter, content, timeout, cancellationToken);
    }

    /// <summary>
    /// Delete
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="url"></param>
    /// <param name="headers"></param>
    /// <param name="parameter"></param>
    /// <param name="content"></param>
    /// <param name="timeout"></param>
    /// <returns></returns>
    public Task<HttpResponseData<T>> Delete<T>(
        string url,
        Dictionary<string, string>? headers,
        Dictionary<string, string>? parameter,
        object content,
        TimeSpan? timeout = null)
    {
        // Content is attached as a JSON body even for DELETE, because SetHttpRequestMessage sets
        // content regardless of the method.
        return Request<T>(HttpMethod.Delete, url, headers, parameter, content, timeout);
    }

    /// <summary>
    /// 下载流
    /// </summary>
    /// <param name="url"></param>
    /// <param name="timeout"></param>
    /// <returns></returns>
    public async Task<HttpResponseData<Stream>> DownloadStream(
        string url,
        TimeSpan? timeout = null)
    {
        var httpResponse = new HttpResponseData<Stream>();
        using var httpRequestMessage = new HttpRequestMessage(HttpMethod.Get, url);
        try
        {
            var cts = CreateCancellationTokenSource(timeout);
            httpRequestMessage.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("*/*"));
            // ResponseHeadersRead returns once headers arrive, so the body can be handed out as a
            // stream instead of being buffered in memory.
            var response = await _httpClient.SendAsync(httpRequestMessage, HttpCompletionOption.ResponseHeadersRead, cts.Token);
            UpdateResponse(httpResponse, (int)response.StatusCode);
            if (response.IsSuccessStatusCode)
            {
                var streamContent = await response.Content.ReadAsStreamAsync(cts.Token);
                // UpdateResponse replaces every field, so this second call stores the stream as
                // Data. On success the response is not disposed, which keeps the stream readable,
                // and disposing the stream is left to the caller.
                UpdateResponse(httpResponse, (int)response.StatusCode, "", streamContent);
                return httpResponse;
            }
            // A non-success response is disposed, and the result keeps only the HTTP status code
            // with no Data.
            response.Dispose();
        }
        catch (TaskCanceledException ex)
        {
            // The send timeout surfaces as TaskCanceledException and maps to RequestTimeout; any
            // other failure maps to StatusCodes.Error with the exception message.
            UpdateResponse(httpResponse, (int)StatusCodes.RequestTimeout, ex.Message);
        }
        catch (Exception ex)
        {
            UpdateResponse(httpResponse, (int)StatusCodes.Error, ex.Message);
        }
        return httpResponse;
    }

    /// <summary>
    /// DownloadBytes
    /// </summary>
    /// <param name="url"></param>
    /// <param name="headers"></param>
    /// <param name="remotePath"></param>
    /// <param name="timeout"></param>
    /// <returns></returns>
    public async Task<byte[]?> DownloadBytes(
        string url, 
        Dictionary<string, string>? headers = null,
        string remotePath = "",
        TimeSpan? timeout = null)
    {
        // The two parts are joined without a separator, e.g. url "/files/" and remotePath "a.bin"
        // give "/files/a.bin"; an empty remotePath leaves url unchanged.
        url = url + remotePath;
        // The status is recorded only in this local object; callers get the bytes on success and
        // null for a failure status, a timeout or any exception.
        var httpResponse = new HttpResponseData<byte[]>();
        try
        {
            var cts = CreateCancellationTokenSource(timeout);
            using (var httpRequestMessage = new HttpRequestMessage(HttpMethod.Get, url))
            {
                // No content is passed, so only the headers are applied and the GET carries no
                // body.
                SetHttpRequestMessage(httpRequestMessage, headers);
                using (var response = await _httpClient.SendAsync(httpRequestMessage, HttpCompletionOption.ResponseHeadersRead, cts.Token))
                {
                    NLogHelper.LogDebug($"Download {url} 响应：" + response.ToString());
                    UpdateResponse(httpResponse, (int)response.StatusCode);
                    if (response.IsSuccessStatusCode)
                    {
                        // The whole body is read into memory under the same timeout token that
                        // bounded the send.
                        return await response.Content.ReadAsByteArrayAsync(cts.Token);
                    }
                }
            }
        }
        catch (TaskCanceledException ex)
        {
            UpdateResponse(httpResponse, (int)StatusCodes.RequestTimeout, ex.Message);
        }
        catch (Exception ex)
        {
            UpdateResponse(httpResponse, (int)StatusCodes.Error, ex.Message);
        }
        return null;
    }

    /// <summary>
    /// 下载
    /// </summary>
    /// <typeparam name="T">API响应结果的类型</typeparam>
    /// <param name="url">下载URL</param>
    /// <param name="headers">请求头</param>
    /// <param name="localPath">本地路径</param>
    /// <param name="remotePath">请求URL</param>
    /// <param name="progressAction">进度回调函数</param>
    /// <param name="timeout">超时时间（总计）</param>
    public async Task<HttpResponseData<T>> Download<T>(
        string url,
        Dictionary<string, string>? headers,
        string localPath,
        string remotePath,
        HttpProgressCallback progressAction,
        TimeSpan? timeout = null)
    {
        // Data is written to localPath plus ".tmp" and renamed to localPath only after a complete
        // write, so an interrupted download leaves just the .tmp file.
        string localTempPath = localPath + ".tmp";
        url = url + remotePath;
        var httpResponse = new HttpResponseData<T>();
        using var httpRequestMessage = new HttpRequestMessage(HttpMethod.Get, url);
        SetHttpRequestMessage(httpRequestMessage, headers);
        try
        {
            // This token bounds the send and the opening of the body stream; the copy loop below
            // uses its own short-lived token sources instead.
            var cts = CreateCancellationTokenSource(timeout);
            using (var response = await _httpClient.SendAsync(httpRequestMessage, HttpCompletionOption.ResponseHeadersRead, cts.Token))
            {
                NLogHelper.LogDebug($"Download响应：" + response.ToString());
                UpdateResponse(httpResponse, (int)response.StatusCode);

                // On an HTTP error nothing is written to disk, and Code holds the HTTP status.
                if (!response.IsSuccessStatusCode)
                    return httpResponse;

                // A JSON body is handled apart: only a body that IsGatewayDownloadErrorJson
                // accepts is reported as GatewayDownloadError, and any other JSON text is saved as
                // the file itself.
                if (response.Content.Headers.ContentType?.MediaType == "application/json")
                {
                    var responseContent = await response.Content.ReadAsStringAsync();
                    if (IsGatewayDownloadErrorJson(responseContent))
                    {
                        NLogHelper.LogInfo($"download file {remotePath} 响应为网关错误 JSON: {responseContent}");
                        UpdateResponse(httpResponse, (int)StatusCodes.GatewayDownloadError);
                        return httpResponse;
                    }
                    await File.WriteAllTextAsync(localTempPath, responseContent, Encoding.UTF8, cts.Token);
                    FileHelper.RenameFile(localTempPath, localPath);
                    // Progress is reported once, as complete, using the UTF-8 byte length of the
                    // text; e.g. a 12-character ASCII body reports (12, 12).
                    var bodyBytes = Encoding.UTF8.GetByteCount(responseContent);
                    progressAction.Invoke(bodyBytes, bodyBytes);
                    return httpResponse;
                }

                using (var contentStream = await response.Content.ReadAsStreamAsync(cts.Token))
                {
                    // Without Content-Length the file is still written, but no progress is
                    // reported because the total is unknown.
                    if (!response.Content.Headers.ContentLength.HasValue)
                    {
                        NLogHelper.LogInfo($"download file {remotePath} 无 Content-Length");
                    }

                    long totleBytes = response.Content.Headers.ContentLength ?? 0;
                    long receivedBytes = 0;
                    byte[] buffer = new byte[10240];
                    using (var fileStream = new FileStream(localTempPath, FileMode.Create, FileAccess.Write, FileShare.ReadWrite))
                    {
                        int byteRead;
                        // Each ReadAsync and WriteAsync gets a fresh 5-second token source. A
                        // single call that stalls longer than that is cancelled, while a long
                        // download keeps going as long as each chunk arrives in time.
                        while ((byteRead = await contentStream.ReadAsync(buffer, 0, buffer.Length, CreateCancellationTokenSource(TimeSpan.FromSeconds(5)).Token)) > 0)
                        {
                            await fileStream.WriteAsync(buffer, 0, byteRead, CreateCancellationTokenSource(TimeSpan.FromSeconds(5)).Token);
                            receivedBytes += byteRead;
                            // With Content-Length 25000 and reads that fill the 10240-byte buffer,
                            // progress goes 10240, 20480, 25000 of 25000; shorter reads give more,
                            // smaller steps.
                            if (totleBytes > 0)
                                progressAction.Invoke(receivedBytes, totleBytes);
                        }

                        // 尝试关闭文件流，如果失败则记录日志（防止文件占用）
                        try { fileStream.Close(); } catch (Exception ex)
                        {
                            NLogHelper.LogError($"download file close stream Exception", ex);
                        }
                        // The rename runs only after the end of the stream is reached; if an
                        // exception ends the copy, the .tmp file stays on disk and nothing here
                        // deletes it.
                        FileHelper.RenameFile(localTempPath, localPath);
                    }
                }
            }
        }
        catch (UnauthorizedAccessException ex)
        {
            // UnauthorizedAccessException and IOException both map to UnauthorizedAccess.
            // IOException covers disk errors on the target file and I/O errors while reading the
            // response stream.
            UpdateResponse(httpResponse, (int)StatusCodes.UnauthorizedAccess, ex.Message);
        }
        catch (IOException ex)
        {
            UpdateResponse(httpResponse, (int)StatusCodes.UnauthorizedAccess, ex.Message);
        }
        catch (TaskCanceledException ex)
        {
            // Expiry of the overall timeout during send or stream opening arrives here and is
            // reported as RequestTimeout.
            UpdateResponse(httpResponse, (int)StatusCodes.RequestTimeout, ex.Message);
        }
        catch (Exception ex)
        {
            UpdateResponse(httpResponse, (int)StatusCodes.Error, ex.Message);
        }
        return httpResponse;
    }

    /// <summary>
    /// 下载（支持传递取消令牌）
    /// </summary>
    /// <typeparam name="T">API响应结果的类型</typeparam>
    /// <param name="url">下载URL</param>
    /// <param name="headers">请求头</param>
    /// <param name="localPath">本地路径</param>
    /// <param name="remotePath">请求URL</param>
    /// <param name="progressAction">进度回调函数</param>
    /// <param name="timeout">超时时间（总计）</param>
    /// <param name="cancellationToken">可选的取消令牌</param>
    public async Task<HttpResponseData<T>> Download<T>(
        string url,
        Dictionary<string, string>? headers,
        string localPath,
        string remotePath,
        HttpProgressCallback progressAction,
        TimeSpan? timeout = null,
        CancellationToken? cancellationToken = null)
    {
        string localTempPath = localPath + ".tmp";
        url = url + remotePath;
        var httpResponse = new HttpResponseData<T>();
        // Unlike the other overload, header setup sits inside the try, and the request message is
        // disposed in the outer finally.
        var httpRequestMessage = new HttpRequestMessage(HttpMethod.Get, url);
        try
        {
            SetHttpRequestMessage(httpRequestMessage, headers);
            // When an external token is given, cts is replaced by a source linked to both that
            // token and the timeout, so either one cancels the send and the body opening. The
            // inner finally disposes whichever source cts refers to at that point.
            var cts = CreateCancellationTokenSource(timeout);

            // 如果有外部取消令牌，则链接
            if (cancellationToken != null)
                cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken.Value, cts.Token);

            try
            {
                using (var response = await _httpClient.SendAsync(httpRequestMessage, HttpCompletionOption.ResponseHeadersRead, cts.Token))
                {
                    NLogHelper.LogDebug($"Http_Download 响应：" + response.ToString());
                    UpdateResponse(httpResponse, (int)response.StatusCode);

                    if (!response.IsSuccessStatusCode)
                        return httpResponse;

                    if (response.Content.Headers.ContentType?.MediaType == "application/json")
                    {
                        var responseContent = await response.Content.ReadAsStringAsync(cts.Token);
                        if (IsGatewayDownloadErrorJson(responseContent))
                        {
                            NLogHelper.LogInfo($"Http_Download file {remotePath} 响应为网关错误 JSON: {responseContent}");
                            UpdateResponse(httpResponse, (int)StatusCodes.GatewayDownloadError);
                            return httpResponse;
                        }
                        await File.WriteAllTextAsync(localTempPath, responseContent, Encoding.UTF8, cts.Token);
                        FileHelper.RenameFile(localTempPath, localPath);
                        var bodyBytes = Encoding.UTF8.GetByteCount(responseContent);
                        progressAction.Invoke(bodyBytes, bodyBytes);
                        NLogHelper.LogInfo($"Http_Download file {remotePath} 已写入 json 文件体，大小: {bodyBytes} 字节");
                        return httpResponse;
                    }

                    using (var contentStream = await response.Content.ReadAsStreamAsync(cts.Token))
                    {
                        if (!response.Content.Headers.ContentLength.HasValue)
                        {
                            NLogHelper.LogInfo($"Http_Download file {remotePath} 无 Content-Length");
                        }

                        long totleBytes = response.Content.Headers.ContentLength ?? 0;
                        NLogHelper.LogInfo($"Http_Download file {remotePath}  totleBytes: {totleBytes}");
                        long receivedBytes = 0;
                        // This overload copies in 81920-byte chunks and allows 30 seconds per read
                        // and 5 per write. These per-call tokens are not linked to the external
                        // token, so cancelling it does not stop a copy loop already under way.
                        byte[] buffer = new byte[81920];
                        using (var fileStream = new FileStream(localTempPath, FileMode.Create, FileAccess.Write, FileShare.ReadWrite))
                        {
                            int byteRead;
                            while ((byteRead = await contentStream.ReadAsync(buffer, 0, buffer.Length, CreateCancellationTokenSource(TimeSpan.FromSeconds(30)).Token)) > 0)
                            {
                                await fileStream.WriteAsync(buffer, 0, byteRead, CreateCancellationTokenSource(TimeSpan.FromSeconds(5)).Token);
                                receivedBytes += byteRead;
                                if (totleBytes > 0)
                                    progressAction.Invoke(receivedBytes, totleBytes);
                            }

                            // 尝试关闭文件流，如果失败则记录日志（防止文件占用）
                            try { fileStream.Close(); } catch (Exception ex)
                            {
                                NLogHelper.LogError($"Http_Download file close stream Exception", ex);
                            }
                            FileHelper.RenameFile(localTempPath, localPath);
                        }
                    }
                }
            }
            catch (UnauthorizedAccessException ex)
            { UpdateResponse(httpResponse, (int)StatusCodes.UnauthorizedAccess, ex.Message); }
            catch (IOException ex)
            { UpdateResponse(httpResponse, (int)StatusCodes.UnauthorizedAccess, ex.Message); }
            catch (TaskCanceledException ex)
            { UpdateResponse(httpResponse,(int)StatusCodes.RequestTimeout, ex.Message); }
            catch (Exception ex)
            { UpdateResponse(httpResponse, (int)StatusCodes.Error, ex.Message); }
            finally { cts.Dispose(); }
        }
        finally
        {
            httpRequestMessage?.Dispose();
        }
        return httpResponse;
    }

    /// <summary>
    /// Upload方式上传文件（支持传递取消令牌）
    /// </summary>
    /// <typeparam name="T">API响应结果的类型</typeparam>
    /// <param name="url">上传URL</param>
    /// <param name="headers">请求头</param>
    /// <param name="localPath">本地路径</param>
    /// <param name="remotePath">远程路径</param>
    /// <param name="progressAction">进度回调函数</param>
    /// <param name="timeout">超时时间（总计）</param>
    /// <param name="cancellationToken">可选的取消令牌</param>
    /// <returns></returns>
    public async Task<HttpResponseData<T>> Upload<T>(
        string url,
        Dictionary<string, string>? headers,
        string localPath,
        string remotePath,
        HttpProgressCallback progressAction,
        TimeSpan? timeout = null,
        CancellationToken? cancellationToken = null)
    {
        var httpResponse = new HttpResponseData<T>();

        // Both checks fail fast with FileError before any network traffic; WaitForFile returning
        // false is logged as the file being in use.
        if (!File.Exists(localPath))
        {
            NLogHelper.LogError($"文件 {localPath} 不存在");
            UpdateResponse(httpResponse, (int)StatusCodes.FileError);
            return httpResponse;
        }

        if (!await FileHelper.WaitForFile(localPath))
        {
            NLogHelper.LogError($"文件 {localPath} 被占用");
            UpdateResponse(httpResponse, (int)StatusCodes.FileError);
            return httpResponse;
        }

        // remotePath is split into directory and file name, e.g. "docs/a/b.txt" gives targetDir
        // "docs/a" and fileName "b.txt". Backslashes become forward slashes, and a bare file name
        // gives an empty targetDir.
        var targetDir = Path.GetDirectoryName(remotePath)?.Replace("\\", "/");
        var queryParams = new Dictionary<string, string>
        {
            {"targetDir", System.Web.HttpUtility.UrlEncode(targetDir ?? "")},
            {"fileName", System.Web.HttpUtility.UrlEncode(Path.GetFileName(remotePath))},
        };
        // Values are URL-encoded above because BuildQueryString inserts them verbatim; the result
        // starts with "?" and is appended to url unchanged.
        var queryString = BuildQueryString(queryParams);
        url += queryString;

        var httpRequestMessage = new HttpRequestMessage(HttpMethod.Put, url);
        try
        {
            SetHttpRequestMessage(httpRequestMessage, headers);
            // The enclosing try has only a finally, so an exception opening the file propagates to
            // the caller after the request message is disposed.
            using var fileStream = new FileStream(localPath, FileMode.Open, FileAccess.Read);

            // 创建超时 token（支持全过程 + 无进度超时）
            using var inactivityCts = CreateCancellationTokenSource(timeout);

            // 创建链接 token：超时 token + 外部 token
            // 任一取消，整个操作就取消
            using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(
                inactivityCts.Token,
                cancellationToken ?? CancellationToken.None
            );

            // 支持报告进度信息
            long lastTransferred = 0;
            // The deadline moves forward each time the reported position grows, so the timeout
            // limits time without progress rather than the whole upload. E.g. with 60 seconds, a
            // ten-minute upload succeeds while bytes keep flowing, but 60 seconds with no new
            // bytes cancels it.
            using var progressStream = new ProgressStream(fileStream, (bytesRead, totalBytes) =>
            {
                // 📌 检查是否有进度（用于重置无进度超时）
                if (bytesRead > lastTransferred)
                {
                    lastTransferred = bytesRead;
                    inactivityCts.CancelAfter(timeout ?? IHttpClient.TimeoutDefault); // 重置无进度超时计时器
                }

                // An unknown or zero total skips progressAction, although the inactivity timer
                // above is still reset.
                if (totalBytes > 0)
                {
                    progressAction.Invoke(bytesRead, totalBytes);
                }
            });
            using var streamContent = new StreamContent(progressStream);
            // The raw file bytes form the PUT body; the directory and file name travel only in the
            // query string.
            streamContent.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            httpRequestMessage.Content = streamContent;

            try
            {
                // 🔍 使用 linkedCts.Token 发送请求
                using var response = await _httpClient.SendAsync(httpRequestMessage, HttpCompletionOption.ResponseContentRead, linkedCts.Token);
                // ResponseContentRead buffers the whole reply before returning. A failure status
                // leaves Data at default with Code set to that status.
                UpdateResponse(httpResponse, (int)response.StatusCode);
                if (response.IsSuccessStatusCode)
                {
                    var responseContent = await response.Content.ReadAsStringAsync(linkedCts.Token);
                    // A body that fails to deserialize ends in the general catch below and is
                    // reported as StatusCodes.Error.
                    httpResponse.Data = iJsonConvert.DeserializeObject<T>(responseContent);
                    NLogHelper.LogDebug($"Upload {url}响应：" + responseContent);
                }
            }
            catch (HttpRequestException ex)
            { UpdateResponse(httpResponse, (int)StatusCodes.UnconnectedNetwork, ex.Message); }
            catch (OperationCanceledException ex)
            {
                // This catch covers both the inactivity timeout and the caller's token, so a
                // caller cancellation is also reported as RequestTimeout.
                NLogHelper.LogDebug($"Upload {url} canceled: {ex.Message}");
                UpdateResponse(httpResponse, (int)StatusCodes.RequestTimeout, ex.Message);
            }
            catch (Exception ex)
            { UpdateResponse(httpResponse, (int)StatusCodes.Error, ex.Message); }
        }
        finally
        {
            httpRequestMessage?.Dispose();
        }
        return httpResponse;
    }

    /// <summary>
    /// async void, so callers cannot await it; Request already turns network and timeout failures
    /// into status codes, and a null callback is skipped.
    /// </summary>
    private async void RequestAsync<T>(HttpMethod httpMethod, string url, Dictionary<string, string> headers, Dictionary<string, string> parameter, object content,
        HttpResponseCallback<T> httpCallback, TimeSpan? timeout = null)
    {
        var httpResponse = await Request<T>(httpMethod, url, headers, parameter, content, timeout);
        httpCallback?.Invoke(httpResponse);
    }

    /// <summary>
    /// 更新返回结果
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="httpResponse"></param>
    /// <param name="code"></param>
    /// <param name="message"></param>
    /// <param name="data"></param>
    public static void UpdateResponse<T>(HttpResponseData<T> httpResponse, int code, string message = "", T? data = default)
    {
        // Every call overwrites all three fields, so passing only a code clears earlier data; e.g.
        // after UpdateResponse(r, 200, "", s), calling UpdateResponse(r, 408) leaves Message ""
        // and Data default.
        httpResponse.Code = code;
        httpResponse.Message = message;
        httpResponse.Data = data;
    }

    private async Task<HttpResponseData<T>> Request<T>(
        HttpMethod httpMethod,
        string url,
        Dictionary<string, string>? headers,
        List<string>? parameter,
        object? content,
        TimeSpan? timeout = null,
        CancellationToken? cancellationToken = null)
    {
        // List entries are appended as given; GET then goes through sharing of in-flight calls,
        // and every other method runs directly.
        url = CreateUrlWithQueryString(url, parameter);
        if (httpMethod == HttpMethod.Get)
        {
            return await CheckHasRequesting<T>(httpMethod, url, headers, content, timeout, cancellationToken);
        }

        return await ExecuteRequest<T>(httpMethod, url, headers, content, timeout, cancellationToken).ConfigureAwait(false);
    }

    private async Task<HttpResponseData<T>> Request<T>(
        HttpMethod httpMethod,
        string url,
        Dictionary<string, string>? headers,
        Dictionary<string, string>? parameter,
        object? content,
        TimeSpan? timeout = null,
        CancellationToken? cancellationToken = null,
        bool logPayload = true)
    {
        // Dictionary keys and values are inserted without encoding, so they have to arrive already
        // encoded.
        url = CreateUrlWithQueryString(url, parameter);
        if (httpMethod == HttpMethod.Get)
        {
            // CheckHasRequesting takes no logPayload, so GET request and response bodies are
            // always logged in full.
            return await CheckHasRequesting<T>(httpMethod, url, headers, content, timeout, cancellationToken);
        }

        return await ExecuteRequest<T>(httpMethod, url, headers, content, timeout, cancellationToken, logPayload).ConfigureAwait(false);
    }

    private async Task<HttpResponseData<T>> CheckHasRequesting<T>(
        HttpMethod httpMethod,
        string url,
        Dictionary<string, string>? headers,
        object? content,
        TimeSpan? timeout,
        CancellationToken? cancellationToken)
    {
        // The key includes T's full name, so an entry found under it holds a
        // Task<HttpResponseData<T>> for this same T, which is what makes the cast below valid.
        var requestKey = GenerateRequestKey<T>(httpMethod, url, headers, content);
        // A caller that joins here gets the first caller's result, including the effect of that
        // caller's timeout and token; its own timeout and cancellationToken are not used.
        if (_pendingGetRequests.TryGetValue(requestKey, out var existingTask))
        {
            try
            {
                // 已存在的 GET 请求，直接等待并复用结果
                NLogHelper.LogInfo($"Httpurl：{url} Request method：{httpMethod}, 复用已存在的请求");
                return await ((Task<HttpResponseData<T>>)existingTask).ConfigureAwait(false);
            }
            catch
            {
                // 已存在请求失败时允许当前请求重试
                _pendingGetRequests.TryRemove(requestKey, out _);
            }
        }

        // The task is started before it is registered. If another caller added the same key in
        // between, TryAdd keeps that entry and this request runs on its own.
        var currentTask = ExecuteRequest<T>(httpMethod, url, headers, content, timeout, cancellationToken);
        _pendingGetRequests.TryAdd(requestKey, currentTask);
        try
        {
            // 当前任务也只缓存执行中请求，不缓存历史结果
            return await currentTask.ConfigureAwait(false);
        }
        finally
        {
            _pendingGetRequests.TryRemove(requestKey, out _);
        }
    }

    private async Task<HttpResponseData<T>> ExecuteRequest<T>(
        HttpMethod httpMethod,
        string url,
        Dictionary<string, string>? headers,
        object? content,
        TimeSpan? timeout = null,
        CancellationToken? cancellationToken = null,
        bool logPayload = true)
    {
        var httpResponse = new HttpResponseData<T>();
        // The timer starts here and covers both the send and the body read; with no timeout given,
        // IHttpClient.TimeoutDefault applies.
        using var timeoutCts = CreateCancellationTokenSource(timeout);
        
        // 链接用户取消令牌和超时令牌
        // 如果用户传了 cancellationToken，使用它；否则只用 timeoutCts
        using var linkedCts = cancellationToken.HasValue && cancellationToken.Value.CanBeCanceled
            ? CancellationTokenSource.CreateLinkedTokenSource(cancellationToken.Value, timeoutCts.Token)
            : null;
        // A token that cannot be cancelled, such as CancellationToken.None, is not linked, so only
        // the timeout token is used.
        var requestToken = linkedCts?.Token ?? timeoutCts.Token;
        
        using var httpRequestMessage = new HttpRequestMessage(httpMethod, url);
        // headerText lists header names with values replaced by "***", so header values never
        // reach the log.
        var headerText = SetHttpRequestMessage(httpRequestMessage, headers, content);
        try
        {
            // A null body is logged as the serialized string "{}"; with logPayload false, only the
            // placeholder appears.
            var contentText = logPayload ? iJsonConvert.SerializeObject(content ?? "{}") : "[REDACTED]";
            NLogHelper.LogInfo($"Httpurl：{url} Request method：{httpMethod}, Request Headers：{headerText}, content {contentText}");
            // Without an explicit completion option, SendAsync buffers the whole response before
            // returning, under the same token.
            using var response = await _httpClient.SendAsync(httpRequestMessage, requestToken);  // ✅ 使用合并后的token
            var responseCode = (int)response.StatusCode;
            UpdateResponse(httpResponse, responseCode);
            if (response.IsSuccessStatusCode)
            {
                var resContent = await response.Content.ReadAsStringAsync(requestToken);  // ✅ 使用合并后的token
                var resContentText = logPayload ? resContent : "[REDACTED]";
                NLogHelper.LogInfo($"Httpurl：{url} Response method：{httpMethod}, Request response：{resContentText}");
                // Deserialization runs inside the outer try, so an unparsable success body ends in
                // the general catch, and Code becomes StatusCodes.Error in place of the HTTP
                // status.
                httpResponse.Data = iJsonConvert.DeserializeObject<T>(resContent);

            }
            else
            {
                try
                {
                    // Only 401 and 406 bodies are read and deserialized into Data, with Code
                    // keeping the HTTP status. Other failures leave Data at default and are only
                    // logged, and errors in this block do not change Code.
                    if (responseCode == 401 || responseCode == 406)
                    {
                        var resContent = await response.Content.ReadAsStringAsync(requestToken);  // ✅ 使用合并后的token
                        var resContentText = logPayload ? resContent : "[REDACTED]";
                        NLogHelper.LogInfo($"Httpurl：{url} Response method:{httpMethod}, Request response failed code:{responseCode} body: {resContentText}");
                        httpResponse.Data = iJsonConvert.DeserializeObject<T>(resContent);
                    }
                    else
                    {
                        NLogHelper.LogError($"Httpurl：{url} Response method:{httpMethod}, Request response failed :{responseCode}, resp: {response}");
                    }
                }
                catch (Exception e)
                {
                    NLogHelper.LogError($"Httpurl：{url} Response method:{httpMethod}, Request response：httpRequestException:\n{e.Message}", e);
                }
            }
        }
        catch (HttpRequestException httpRequestException)
        {
            // Failures before any response arrives, such as a refused connection, map to
            // UnconnectedNetwork.
            NLogHelper.LogError($"Httpurl：{url} Response method：{httpMethod}, Request response：httpRequestException:\n{httpRequestException.Message}", httpRequestException);
            UpdateResponse(httpResponse, (int)StatusCodes.UnconnectedNetwork, httpRequestException.Message);
        }
        catch (TaskCanceledException taskCanceledException)
        {
            // This catch handles expiry of the timeout and cancellation of a linked caller token,
            // and both are reported as RequestTimeout.
            NLogHelper.LogError($"Httpurl：{url} Response method：{httpMethod}, Request response：taskCanceledException:\n{taskCanceledException.Message}", taskCanceledException);
            UpdateResponse(httpResponse, (int)StatusCodes.RequestTimeout, taskCanceledException.Message);
        }
        catch (Exception exception)
        {
            NLogHelper.LogError($"Httpurl：{url} Response method：{httpMethod}, Request response：exception:\n{exception.Message}", exception);
            UpdateResponse(httpResponse, (int)StatusCodes.Error, exception.Message);
        }

        return httpResponse;
    }

    private static string GenerateRequestKey<T>(HttpMethod httpMethod, string url, Dictionary<string, string>? headers, object? content)
    {
        // Headers are sorted by name, so their order does not matter; e.g. T string, GET,
        // "/x?a=1", headers {B:2, A:1} and no content give
        // "System.String|GET|/x?a=1|A:1;B:2;|null".
        var sb = new StringBuilder();
        sb.Append(typeof(T).FullName ?? typeof(T).Name);
        sb.Append('|');
        sb.Append(httpMethod.Method);
        sb.Append('|');
        sb.Append(url ?? string.Empty);
        sb.Append('|');

        if (headers != null && headers.Count > 0)
        {
            foreach (var kvp in headers.OrderBy(kvp => kvp.Key))
            {
                sb.Append($"{kvp.Key}:{kvp.Value};");
            }
        }
        sb.Append('|');

        if (content == null)
        {
            sb.Append("null");
        }
        else if (content is string contentString)
        {
            // The "string:" and "object:" prefixes keep a string body such as "{}" distinct from
            // an object that serializes to the same text.
            sb.Append($"string:{contentString}");
        }
        else
        {
            var contentJson = iJsonConvert.SerializeObject(content);
            sb.Append($"object:{contentJson}");
        }

        return sb.ToString();
    }

    /// <summary>
    /// 创建 CancellationTokenSource
    /// </summary>
    /// <param name="timeout"></param>
    /// <returns></returns>
    public static CancellationTokenSource CreateCancellationTokenSource(TimeSpan? timeout)
    {
        // The timer starts when the source is created, so the timeout counts from this call; a
        // negative value other than Timeout.InfiniteTimeSpan makes the constructor throw.
        if (timeout != null)
        {
            return new CancellationTokenSource(timeout.Value);
        }

        return new CancellationTokenSource(IHttpClient.TimeoutDefault);
    }

    /// <summary>
    /// 构建Get请求URL的Query参数
    /// </summary>
    /// <param name="parameters"></param>
    /// <returns></returns>
    public static string BuildQueryString(Dictionary<string, string>? parameters)
    {
        // Null or empty gives "", so appending it changes nothing. Otherwise {a:1, b:2} gives
        // "?a=1&b=2" in the dictionary's enumeration order, with keys and values unencoded.
        if (parameters == null || parameters.Count == 0)
        {
            return string.Empty;
        }

        // 构建URL
        var tem = new StringBuilder("?");
        for (int i = 0; i < parameters.Count; i++)
        {
            var kvp = parameters.ElementAt(i);
            tem.Append($"{kvp.Key}={kvp.Value}"); // 添加参数到URL中
            if (i < parameters.Count - 1)
                tem.Append("&");
        }

        return tem.ToString();
    }

    /// <summary>
    /// 将Query参数添加到URL中
    /// </summary>
    /// <param name="url"></param>
    /// <param name="queryParams"></param>
    /// <returns></returns>
    public static string CreateUrlWithQueryString(string url, Dictionary<string, string>? queryParams)
    {
        // 如果queryParams为null或为空，直接返回原始url
        if (queryParams == null || queryParams.Count == 0)
        {
            // The query always starts with "?" and is not encoded; e.g. "/list" with {page:2}
            // gives "/list?page=2".
            return url;
        }

        // 构建带有query参数的url
        var queryString = "?" + string.Join("&", queryParams.Select(kvp => kvp.Key + "=" + kvp.Value));

        // 拼接url和query参数
        return url + queryString;
    }

    /// <summary>
    /// 将url parameter参数添加到URL中
    /// </summary>
    /// <param name="url"></param>
    /// <param name="queryParams"></param>
    /// <returns></returns>
    public static string CreateUrlWithQueryString(string url, List<string>? queryParams)
    {
        // E.g. "/q" with ["id=7", "id=8"] gives "/q?id=7&id=8"; entries are used verbatim.
        if (queryParams == null || queryParams.Count == 0)
        {
            return url;
        }

        // 构建带有query参数的url
        var queryString = "?" + string.Join("&", queryParams.Select(x => x));

        // 拼接url和query参数
        return url + queryString;
    }
    /// <summary>
    /// Content is replaced with CreateHttpContent's result, which is null without content. Each
    /// header is then added without validation, and "name:***;" is returned per header. Content
    /// headers such as Content-Type are refused by request headers, and the false return is
    /// ignored.
    /// </summary>
    private static string SetHttpRequestMessage(HttpRequestMessage httpRequestMessage, Dictionary<string, string>? headers = null, object? content = null)
    {
        httpRequestMessage.Content = CreateHttpContent(content);
        var messageHeader = new StringBuilder();
        if (headers != null && headers.Count > 0)
        {
            foreach (var item in headers)
            {
                httpRequestMessage.Headers.TryAddWithoutValidation(item.Key, item.Value);
                messageHeader.Append($"{item.Key}:***;");
            }
        }

        return messageHeader.ToString();
    }

    /// <summary>
    /// 构建HTTP请求消息内容
    /// </summary>
    /// <param name="content"></param>
    /// <returns></returns>
    public static StringContent? CreateHttpContent(object? content = null)
    {
        // A string is sent unchanged but labelled application/json, so it has to be JSON text
        // already; other non-null objects are serialized first, and null yields no content.
        if (content is string strContent)
        {
            return new StringContent(strContent, Encoding.UTF8, "application/json");
        }

        if (content != null)
        {
            return new StringContent(iJsonConvert.SerializeObject(content), Encoding.UTF8, "application/json");
        }

        return null;
    }

    /// <summary>
    /// 判断是否为网关错误 JSON（不写入文件）
    /// </summary>
    private static bool IsGatewayDownloadErrorJson(string content)
    {
        // Only a single-line JSON object that parses and has "code" plus "message" or "data"
        // counts. E.g. {"code":500,"message":"x"} on one line is true, while a multi-line object,
        // an array or invalid JSON is false and gets saved as the file.
        if (string.IsNullOrWhiteSpace(content))
        {
            return false;
        }

        var trimmed = content.TrimStart();
        if (!trimmed.StartsWith('{'))
        {
            return false;
        }
        if (trimmed.Contains('\n'))
        {
            return false; // 单行，以大括号开头才会被判断
        }


        try
        {
            var json = JObject.Parse(trimmed);
            // JObject.ContainsKey matches property names case-sensitively, so "Code" or "MESSAGE"
            // do not qualify.
            return json.ContainsKey("code") && (json.ContainsKey("message") || json.ContainsKey("data"));
        }
        catch
        {
            return false;
        }
    }
}
