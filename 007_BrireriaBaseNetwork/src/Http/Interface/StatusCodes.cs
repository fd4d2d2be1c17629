namespace Brireria.Base.Network.Http.Interface;

/// <summary>
/// 请求未得到 HTTP 响应（或响应无法使用）时写入 <see cref="HttpResponseData{T}.Code"/> 的本地状态码，
/// 取值为 <see cref="IHttpClient"/> 中的常量。
/// </summary>
public enum StatusCodes
{
    /// <summary>通用失败。</summary>
    Error = IHttpClient.OtherCode,

    /// <summary>超时或取消。</summary>
    RequestTimeout = IHttpClient.TaskCanceledExceptionCode,

    /// <summary>本地文件写入失败（无权限 / IO 异常）。</summary>
    UnauthorizedAccess = IHttpClient.FileWriteExceptionCode,

    /// <summary>网关返回错误 JSON，远程文件不可下载。</summary>
    GatewayDownloadError = IHttpClient.RemoteFileNotFoundExceptionCode,

    /// <summary>本地文件不存在或被占用。</summary>
    FileError = IHttpClient.LocalFileNotFound,

    /// <summary>连接失败。</summary>
    UnconnectedNetwork = IHttpClient.HttpExceptionCode,
}
