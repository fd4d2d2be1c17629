namespace Brireria.Core.AiCommon.Api;

using System.Net.Http;
using Brireria.Base.Network.Http.Sse;
using Brireria.Core.AiCommon.Error;

/// <summary>
/// AI 通用 HTTP/SSE 调用方法（语义对齐 Flutter AICommonApi）。
/// <para>
/// ResourcePath 为相对路径（不含云端基础地址），
/// 与 Flutter <c>AICommonApi._resource</c> 一致 — 接入模块零感知云端前缀。
/// </para>
/// </summary>
public enum AiCommonHttpMethod
{
    /// <summary>GET。</summary>
    Get,

    /// <summary>POST。</summary>
    Post,

    /// <summary>PUT。</summary>
    Put,

    /// <summary>DELETE。</summary>
    Delete,
}

/// <summary>
/// AI 美化 ← 云端上传链路回调：把本地文件落到云端 OSS 后返回可访问的云端 URL。
/// </summary>
/// <remarks>
/// 对齐 Flutter Web <c>ArticleEditService.uploadFile</c>（4.4 修补规则）：
/// 先把本地图上传到云端 OSS，再把云端 URL 传给 <c>beautify-create</c>。
/// </remarks>
public delegate Task<string?> AiCommonLocalToCloudUrlPipeline(
    string localFilePath,
    CancellationToken cancellationToken);

/// <summary>
/// AI 通用 HTTP 调用代理（内部 vtable）。<b>接入模块禁止直接调用</b>，必须经 <see cref="AiCommonService"/> 门面。
/// </summary>
/// <param name="method">HTTP 方法。</param>
/// <param name="resourcePath">相对 ResourcePath，例如 <c>task</c>、<c>credit/balance</c>。</param>
/// <param name="jsonBody">POST/PUT 时的 <c>application/json</c> 正文；其它方法传 <c>null</c>。</param>
/// <param name="cancellationToken">可选取消。</param>
/// <returns>传输层状态码；业务码由资源模块自行解析。</returns>
public delegate Task<AiCommonRawHttpResult> AiCommonHttpInvoker(
    AiCommonHttpMethod method,
    string resourcePath,
    string? jsonBody,
    CancellationToken cancellationToken);

/// <summary>
/// AI 通用 SSE 打开回调（逐条返回 SSE 事件）。
/// </summary>
/// <remarks>
/// 接入模块把业务层 SSE URL 与资源头拼好后注入；本模块不内置具体 Relative URL，
/// 因为 SseRelativeUrl 在不同美化子系统下曾经是不同路径（见 <see cref="AiCommonConfiguration.SseRelativeUrl"/> 注释）。
/// </remarks>
/// <param name="historyId">美化任务 historyId。</param>
/// <param name="cancellationToken">可选取消。</param>
/// <returns>SSE 事件序列（已解析 event/data 帧）。</returns>
/// <remarks>
/// 返回值类型对齐 <see cref="Brireria.Base.Network.Http.Sse.SseClient.StreamAsync(System.Net.Http.HttpClient, Brireria.Base.Network.Http.Sse.SseStreamOptions, CancellationToken)"/>。
/// 具体由 <c>TransportRuntime.CreateSseClient().StreamAsync(...)</c> 提供。
/// </remarks>
public delegate IAsyncEnumerable<SseEvent> AiCommonSseOpen(
    long historyId,
    CancellationToken cancellationToken);
