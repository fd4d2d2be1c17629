namespace Brireria.Base.Network.Http.Interface;

/// <summary>
/// HTTP 客户端抽象：统一 GET / POST / PUT / DELETE / 上传 / 下载，
/// 支持超时、重试与进度回调。
/// </summary>
public interface IHttpClient
{
    #region 常量

    /// <summary>
    /// 默认请求超时（15 秒）。
    /// </summary>
    static readonly TimeSpan TimeoutDefault = TimeSpan.FromSeconds(15);

    /// <summary>
    /// 通用失败。
    /// </summary>
    const int OtherCode = 512;
    /// <summary>
    /// 异常。
    /// </summary>
    const int TaskCanceledExceptionCode = 513;

    /// <summary>
    /// 下载失败。  
    /// </summary>
    const int FileWriteExceptionCode = 515;

    /// <summary>
    /// 远程文件不存在。
    /// </summary>
    const int RemoteFileNotFoundExceptionCode = 516;

    /// <summary>
    /// 本地文件不存在。
    /// </summary>
    const int LocalFileNotFound = 517;

    /// <summary>
    /// 连接失败。
    /// </summary>
    const int HttpExceptionCode = 518;

    #endregion

    /// <summary>
    /// GET 请求（回调机制）。
    /// </summary>
    void GetAsync<T>(string url, Dictionary<string, string> headers, Dictionary<string, string>? parameter, object? content, HttpResponseCallback<T> httpCallback, TimeSpan? timeout = null);

    /// <summary>
    /// GET 请求异步版（v2）。
    /// </summary>
    Task GetAsyncV2<T>(string url, Dictionary<string, string>? headers, Dictionary<string, string>? parameter, object? content, HttpResponseCallback<T> httpCallback, TimeSpan? timeout = null);

    /// <summary>
    /// GET 请求异步版（返回 Task）。
    /// </summary>
    Task<HttpResponseData<T>> Get<T>(string url, Dictionary<string, string>? headers, Dictionary<string, string>? parameter, object? content, TimeSpan? timeout = null);

    /// <summary>
    /// GET 请求异步版（返回 Task）。
    /// </summary>
    Task<HttpResponseData<T>> Get<T>(string url, Dictionary<string, string>? headers, List<string> parameter, object? content, TimeSpan? timeout = null);

    /// <summary>
    /// POST 请求（回调机制）。
    /// </summary>
    void PostAsync<T>(string url, Dictionary<string, string>? headers, Dictionary<string, string>? parameter, object? content, HttpResponseCallback<T> httpCallback, TimeSpan? timeout = null);

    /// <summary>
    /// POST 请求异步版（返回 Task）。
    /// </summary>
    Task<HttpResponseData<T>> Post<T>(string url, Dictionary<string, string>? headers, Dictionary<string, string>? parameter, object? content, TimeSpan? timeout = null, CancellationToken? cancellationToken = null, bool logPayload = true);

    /// <summary>
    /// PUT 请求（回调机制）。
    /// </summary>
    void PutAsync<T>(string url, Dictionary<string, string>? headers, Dictionary<string, string>? parameter, object? content, HttpResponseCallback<T> httpCallback, TimeSpan? timeout = null);

    /// <summary>
    /// PUT 请求异步版（返回 Task）。
    /// </summary>
    Task<HttpResponseData<T>> Put<T>(string url, Dictionary<string, string>? headers, Dictionary<string, string>? parameter, object? content, TimeSpan? timeout = null, CancellationToken? cancellationToken = null);

    /// <summary>
    /// DELETE 请求（回调机制）。
    /// </summary>
    void DeleteAsync<T>(string url, Dictionary<string, string>? headers, Dictionary<string, string>? parameter, object? content, HttpResponseCallback<T> httpCallback, TimeSpan? timeout = null);

    /// <summary>
    /// DELETE 请求异步版（返回 Task）。
    /// </summary>
    Task<HttpResponseData<T>> Delete<T>(string url, Dictionary<string, string>? headers, Dictionary<string, string>? parameter, object? content, TimeSpan? timeout = null);

    /// <summary>
    /// 下载（回调 + 进度）。
    /// </summary>
    void DownloadAsync<T>(string url, Dictionary<string, string>? headers, string localPath, string? remotePath, HttpProgressCallback? progressAction, HttpResponseCallback<T> httpCallback, TimeSpan? timeout = null, CancellationToken? cancellationToken = null);

    /// <summary>
    /// 下载（返回 Task + 进度）。
    /// </summary>
    Task<HttpResponseData<T>> Download<T>(string url, Dictionary<string, string>? headers, string localPath, string? remotePath, HttpProgressCallback? progressAction, TimeSpan? timeout = null, CancellationToken? cancellationToken = null);

    /// <summary>
    /// 下载为字节数组。
    /// </summary>
    Task<byte[]?> DownloadBytes(string url, Dictionary<string, string>? headers = null, string? remotePath = "", TimeSpan? timeout = null);

    /// <summary>
    /// 下载为流。
    /// </summary>
    Task<HttpResponseData<Stream>> DownloadStream(string url, TimeSpan? timeout = null);

    /// <summary>
    /// 上传（回调 + 进度）。
    /// </summary>
    void UploadAsync<T>(string url, Dictionary<string, string> header, string localPath, string remotePath, HttpProgressCallback? progressAction, HttpResponseCallback<T> httpCallback, TimeSpan? timeout = null, CancellationToken? cancellationToken = null);

    /// <summary>
    /// 上传（返回 Task + 进度）。
    /// </summary>
    Task<HttpResponseData<T>> Upload<T>(string url, Dictionary<string, string>? headers, string localPath, string remotePath, HttpProgressCallback? progressAction, TimeSpan? timeout = null, CancellationToken? cancellationToken = null);

    /// <summary>
    /// 请求拦截器（预留）。
    /// </summary>
    void RequestInterceptor();

    /// <summary>
    /// 响应拦截器（预留）。
    /// </summary>
    void ResponseInterceptor();
}
