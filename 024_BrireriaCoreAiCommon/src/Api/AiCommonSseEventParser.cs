/*
 * Classifies each server-sent event of a beautify stream and turns progress events into an
 * AiCommonStepProgress. Parse sorts by event type first: pulse, heartbeat, preview_partial and
 * unknown types are Ignored, while done and error become hints. Only stage_start, stage_done and
 * narration read the JSON payload. Their step name, step index and text go to the caller's mapping
 * callback, for which MapBeautifyCloudStepToLocal is the beautify mapping. The result is a Running
 * progress without a title.
 */
using System.Text.Json;
using Brireria.Base.Network.Http.Sse;
using Brireria.Core.AiCommon.Progress;

namespace Brireria.Core.AiCommon.Api;

/// <summary>
/// AI 美化 SSE 事件解析结果（对齐 Flutter Web.ts handleEvent + 4.15 修补规则）。
/// </summary>
public sealed class AiCommonSseParseResult
{
    public AiCommonSseSignalKind Kind { get; init; }

    /// <summary>Kind == Progress 时不为 null。</summary>
    public AiCommonStepProgress? Progress { get; init; }
}

/// <summary>
/// AI 美化 ← 云端 SSE 事件解析器（对齐 Flutter Web.ts 4.15 修补规则）。
/// </summary>
/// <remarks>
/// 接入模块需在 <see cref="Brireria.Core.AiCommon.AiCommonSessionControl.EmitSseSignal"/> 之前
/// 调用此方法，把解析得到的 <see cref="AiCommonStepProgress"/> 写入 session.UpdateProgress。
/// </remarks>
public static class AiCommonSseEventParser
{
    private const string EventStageStart = "stage_start";
    private const string EventStageDone = "stage_done";
    private const string EventNarration = "narration";
    private const string EventDone = "done";
    private const string EventError = "error";
    private const string EventPulse = "pulse";
    private const string EventHeartbeat = "heartbeat";
    private const string EventPreviewPartial = "preview_partial";

    /// <summary>
    /// 解析一条 SSE 事件。
    /// </summary>
    /// <param name="sseEvent">底层 SSE 帧。</param>
    /// <param name="mapCloudStepToLocal">
    /// 把云端步骤名 / index 映射为本地 progress index 的回调；
    /// 美化场景可复用 <see cref="MapBeautifyCloudStepToLocal"/>。
    /// </param>
    /// <remarks>
    /// 接入模块在自己的 service 里实现该回调并传入。映射失败时应返回 <c>null</c>。
    /// </remarks>
    public static AiCommonSseParseResult Parse(
        SseEvent sseEvent,
        Func<string?, int?, int?> mapCloudStepToLocal)
    {
        // The callback is checked before anything else, so a null callback throws even for ignored
        // or done events.
        ArgumentNullException.ThrowIfNull(mapCloudStepToLocal);

        // Event names are trimmed and compared ignoring case; a null event type becomes empty and
        // ends up Ignored.
        var eventType = sseEvent.EventType?.Trim() ?? string.Empty;

        if (IsIgnoredEvent(eventType))
            return new AiCommonSseParseResult { Kind = AiCommonSseSignalKind.Ignored };

        if (eventType.Equals(EventDone, StringComparison.OrdinalIgnoreCase))
            return new AiCommonSseParseResult { Kind = AiCommonSseSignalKind.DoneHint };

        if (eventType.Equals(EventError, StringComparison.OrdinalIgnoreCase))
            return new AiCommonSseParseResult { Kind = AiCommonSseSignalKind.ErrorHint };

        if (!IsProgressEvent(eventType))
            return new AiCommonSseParseResult { Kind = AiCommonSseSignalKind.Ignored };

        string? cloudStepName = null;
        int? cloudStepIndex = null;
        string? text = null;

        // Empty data still yields a Progress result, with every cloud field passed to the mapper
        // as null.
        if (!string.IsNullOrWhiteSpace(sseEvent.Data))
        {
            try
            {
                using var doc = JsonDocument.Parse(sseEvent.Data);
                // Unlike the response parser, only an object-valued "data" is unwrapped; otherwise
                // the root is read directly.
                var bodyRoot = ResolveEventBody(doc.RootElement);
                if (bodyRoot.ValueKind == JsonValueKind.Object)
                {
                    // stepName takes precedence over step, and blank strings count as missing.
                    cloudStepName = ReadString(bodyRoot, "stepName") ?? ReadString(bodyRoot, "step");
                    if (TryReadInt32(bodyRoot, "stepIndex", out var idx))
                        cloudStepIndex = idx;
                    text = ReadString(bodyRoot, "text");
                }
            }
            catch (JsonException)
            {
                // Non-JSON data becomes the narration text verbatim only for narration events; for
                // stage events it is dropped and the mapper receives nulls.
                if (eventType.Equals(EventNarration, StringComparison.OrdinalIgnoreCase))
                    text = sseEvent.Data;
            }
        }

        var progressIndex = mapCloudStepToLocal(cloudStepName, cloudStepIndex);
        var narration = text;
        // Without text, the step name becomes the subtitle; for example, stage_start with
        // {"stepName":"render"} gets subtitle "render".
        if (string.IsNullOrWhiteSpace(narration) && !string.IsNullOrWhiteSpace(cloudStepName))
            narration = cloudStepName;

        return new AiCommonSseParseResult
        {
            Kind = AiCommonSseSignalKind.Progress,
            Progress = new AiCommonStepProgress
            {
                StepIndex = progressIndex,
                Subtitle = narration,
                Mode = AiCommonStepProgressMode.Running,
                Title = null,
            },
        };
    }

    /// <summary>
    /// 美化 6 步映射（对齐修补规则 #3）：
    /// <list type="bullet">
    ///   <item>htmlGeneration → 1</item>
    ///   <item>imageFilling → 2</item>
    ///   <item>manifestExtract / render → 3</item>
    ///   <item>ossUpload / validation → 4</item>
    ///   <item>其它 stepIndex 命中 0..3 / 4..5 时按兜底</item>
    /// </list>
    /// </summary>
    public static int? MapBeautifyCloudStepToLocal(string? stepName, int? cloudStepIndex)
    {
        // The name match is exact and case-sensitive after trimming, and it wins over the index.
        // Examples: ("render", 0) gives 3, (null, 2) gives 3, (null, 5) gives 4, and (null, 6)
        // gives null.
        if (!string.IsNullOrWhiteSpace(stepName))
        {
            var mapped = stepName!.Trim() switch
            {
                "htmlGeneration" => (int?)0,
                "imageFilling" => (int?)1,
                "manifestExtract" or "render" => (int?)2,
                "ossUpload" or "validation" => (int?)3,
                _ => null,
            };
            if (mapped is { } m)
                return m + 1;
        }

        // Indices 0..3 shift up to 1..4, and 4..5 both become 4, so every non-null result lies in
        // 1..4.
        if (cloudStepIndex is { } idx and >= 0 and <= 3)
            return cloudStepIndex + 1;
        if (cloudStepIndex is { } idxBeauty and >= 4 and <= 5)
            return 4;

        return null;
    }

    private static JsonElement ResolveEventBody(JsonElement root)
    {
        if (root.ValueKind == JsonValueKind.Object
            && root.TryGetProperty("data", out var inner)
            && inner.ValueKind == JsonValueKind.Object)
            return inner;

        return root;
    }

    /// <summary>
    /// Missing, non-string and blank values all return null, so callers can chain alternatives with
    /// ??.
    /// </summary>
    private static string? ReadString(JsonElement obj, string name)
    {
        if (!obj.TryGetProperty(name, out var el) || el.ValueKind != JsonValueKind.String)
            return null;

        var value = el.GetString();
        return string.IsNullOrWhiteSpace(value) ? null : value;
    }

    private static bool TryReadInt32(JsonElement obj, string name, out int value)
    {
        value = 0;
        if (!obj.TryGetProperty(name, out var el))
            return false;

        if (el.ValueKind == JsonValueKind.Number && el.TryGetInt32(out value))
            return true;

        if (el.ValueKind == JsonValueKind.String && int.TryParse(el.GetString(), out value))
            return true;

        return false;
    }

    private static bool IsIgnoredEvent(string eventType)
        => eventType.Equals(EventPulse, StringComparison.OrdinalIgnoreCase)
           || eventType.Equals(EventHeartbeat, StringComparison.OrdinalIgnoreCase)
           || eventType.Equals(EventPreviewPartial, StringComparison.OrdinalIgnoreCase);

    private static bool IsProgressEvent(string eventType)
        => eventType.Equals(EventStageStart, StringComparison.OrdinalIgnoreCase)
           || eventType.Equals(EventStageDone, StringComparison.OrdinalIgnoreCase)
           || eventType.Equals(EventNarration, StringComparison.OrdinalIgnoreCase);
}
