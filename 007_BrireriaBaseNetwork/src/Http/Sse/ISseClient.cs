namespace Brireria.Base.Network.Http.Sse;

/// <summary>
/// SSE 客户端：打开事件流并逐条返回 <see cref="SseEvent"/>。
/// </summary>
public interface ISseClient
{
    /// <summary>
    /// GET <paramref name="url" /> 并按 W3C SSE 解析响应体，流结束时序列结束。
    /// </summary>
    /// <param name="idleTimeout">两次收到数据之间允许的最长间隔；超过则抛出 <see cref="TimeoutException"/>。null 表示不限。</param>
    IAsyncEnumerable<SseEvent> ReadEventsAsync(string url,
        IReadOnlyDictionary<string, string>? headers,
        CancellationToken cancellationToken = default,
        TimeSpan? idleTimeout = null);
}
