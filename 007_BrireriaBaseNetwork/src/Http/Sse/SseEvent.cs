/*
 * Immutable SSE event whose constructor fills in defaults.
 */
namespace Brireria.Base.Network.Http.Sse;

/// <summary>
/// Server-Sent Events 单条事件（字段含义与 W3C SSE 一致）。
/// </summary>
public readonly record struct SseEvent
{
    public string EventType { get; init; }

    public string Data { get; init; }

    public string? Id { get; init; }

    public SseEvent(string eventType, string data, string? id = null)
        : this()
    {
        // A blank type becomes "message" and null data becomes empty; default(SseEvent) skips this
        // and leaves both null.
        EventType = string.IsNullOrWhiteSpace(eventType) ? "message" : eventType;
        Data = data ?? string.Empty;
        Id = id;
    }
}
