/*
 * Parses Server-Sent Events text as it arrives. Append buffers chunks and passes each complete
 * line, with any trailing '\r' removed, to HandleLine. HandleLine stores the id, event and data
 * fields as pending state until a blank line turns them into one SseEvent. FeedLine, Append and
 * Flush share that pending state, so lines from different calls build the same event. Flush
 * processes any unterminated last line and emits whatever is still pending, and Reset discards
 * everything.
 */
using System.Text;

namespace Brireria.Base.Network.Http.Sse;

/// <summary>
/// 将文本流按行解析为 <see cref="SseEvent"/>。
/// </summary>
public sealed class SseStreamParser
{
    /// <summary>
    /// Holds the text after the last '\n' until the rest of that line arrives.
    /// </summary>
    private readonly StringBuilder _chunkBuffer = new();

    private string? _pendingId;
    private string? _pendingEventType;
    private string? _pendingData;

    /// <summary>
    /// 追加文本块（无需按行对齐）；每解析出完整事件时调用一次 <paramref name="onEvent" />。
    /// </summary>
    public void Append(ReadOnlySpan<char> text, Action<SseEvent> onEvent)
    {
        ArgumentNullException.ThrowIfNull(onEvent);

        if (text.IsEmpty)
        {
            return;
        }

        _chunkBuffer.Append(text);
        DrainCompleteLines(onEvent);
    }

    /// <summary>
    /// 处理单行（无 EOL）；空行触发分发。
    /// </summary>
    public IEnumerable<SseEvent> FeedLine(string line)
    {
        var list = new List<SseEvent>(1);
        HandleLine(NormalizeLine(line), e => list.Add(e));

        return list;
    }

    /// <summary>
    /// 冲刷缓冲区中残余半行与未派发的事件（用于流结束时）。
    /// </summary>
    public IEnumerable<SseEvent> Flush()
    {
        var list = new List<SseEvent>(1);

        if (_chunkBuffer.Length > 0)
        {
            var tail = _chunkBuffer.ToString();
            _chunkBuffer.Clear();
            HandleLine(NormalizeLine(tail), e => list.Add(e));
        }

        FlushPending(e => list.Add(e));

        return list;
    }

    public void Reset()
    {
        _chunkBuffer.Clear();
        _pendingId = null;
        _pendingEventType = null;
        _pendingData = null;
    }

    /// <summary>
    /// Each pass cuts the buffer at the first '\n'; e.g. "a\nb" handles "a" and keeps "b" for the
    /// next chunk.
    /// </summary>
    private void DrainCompleteLines(Action<SseEvent> onEvent)
    {
        while (true)
        {
            var text = _chunkBuffer.ToString();
            var nl = text.IndexOf('\n');
            if (nl < 0)
            {
                break;
            }

            var line = text[..nl];
            _chunkBuffer.Clear();
            if (nl + 1 < text.Length)
            {
                _chunkBuffer.Append(text[(nl + 1)..]);
            }

            HandleLine(NormalizeLine(line), onEvent);
        }
    }

    private static string NormalizeLine(string line)
    {
        if (line.EndsWith('\r'))
        {
            return line[..^1];
        }

        return line;
    }

    private void HandleLine(string line, Action<SseEvent> onEvent)
    {
        // A blank line ends the event, whether or not any field was seen.
        if (line.Length == 0)
        {
            FlushPending(onEvent);

            return;
        }

        if (line.StartsWith(':'))
        {
            return;
        }

        // Prefix checks are exact and case-sensitive, so "ID:" falls through and is ignored like
        // any unknown field.
        if (line.StartsWith("id:", StringComparison.Ordinal))
        {
            _pendingId = line[3..].Trim();
            return;
        }

        if (line.StartsWith("event:", StringComparison.Ordinal))
        {
            _pendingEventType = line[6..].Trim();
            return;
        }

        if (line.StartsWith("data:", StringComparison.Ordinal))
        {
            // One optional space after the colon is removed, and repeated data lines join with
            // '\n': "data: a" then "data: b" gives "a\nb".
            var rest = line.Length > 5 ? line[5..] : string.Empty;
            if (rest.StartsWith(' '))
            {
                rest = rest[1..];
            }

            _pendingData = _pendingData is null ? rest : _pendingData + '\n' + rest;
            return;
        }

        if (line.StartsWith("retry:", StringComparison.Ordinal))
        {
            return;
        }
    }

    private void FlushPending(Action<SseEvent> onEvent)
    {
        // An id with no event or data emits nothing, and the id is discarded.
        if (_pendingEventType is null && _pendingData is null)
        {
            _pendingId = null;
            return;
        }

        onEvent(new SseEvent(_pendingEventType ?? "message", _pendingData ?? string.Empty, _pendingId));
        _pendingId = null;
        _pendingEventType = null;
        _pendingData = null;
    }
}
