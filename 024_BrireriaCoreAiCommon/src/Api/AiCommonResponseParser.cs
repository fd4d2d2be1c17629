/*
 * Turns raw cloud response text into typed values: business error codes, error DTOs, task history
 * records and beautify style lists. Each string entry point returns null or an empty list for
 * blank or malformed JSON instead of throwing. Each one also unwraps an optional top-level "data"
 * property through ResolveDataNode. ToErrorDto builds on TryExtractBusinessErrorCode and hands the
 * chosen code to AiCommonErrorPolicy.Map, and both history methods share ParseHistoryRecord.
 * Numeric fields accept JSON numbers or integer strings parsed with invariant culture.
 */
using System.Collections.Generic;
using System.Globalization;
using Brireria.Core.AiCommon.Error;
using Brireria.Core.AiCommon.Model;
using System.Text.Json;

namespace Brireria.Core.AiCommon.Api;

internal static class AiCommonResponseParser
{
    /// <summary>
    /// Only exactly 200 counts as transport success; any other 2xx status, such as 204, takes the
    /// failure branch of ToErrorDto.
    /// </summary>
    private const int HttpOk = 200;

    public static bool IsTransportOk(int statusCode) => statusCode == HttpOk;

    /// <summary>
    /// 从云端 Result JSON data 中提取业务 errorCode（对齐 Flutter AICommonApi + CloudResult 解析）。
    /// </summary>
    public static int? TryExtractBusinessErrorCode(string? dataJson)
    {
        // Blank input returns before JsonDocument.Parse, and malformed JSON is caught below, so
        // unreadable text looks the same to callers as a body with no error.
        if (string.IsNullOrWhiteSpace(dataJson))
            return null;
        try
        {
            using var doc = JsonDocument.Parse(dataJson);
            return TryExtractBusinessErrorCode(doc.RootElement);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Decision order is as follows: no object after unwrapping, or a missing or null "error",
    /// gives null; a non-object "error" gives -999; otherwise the first detail entry with a
    /// readable "code" wins, then error.code, then -999. Example:
    /// {"data":{"error":{"details":{"a":{"code":"13301"}},"code":5}}} returns 13301.
    /// </summary>
    public static int? TryExtractBusinessErrorCode(JsonElement dataRoot)
    {
        var dataNode = ResolveDataNode(dataRoot);
        if (dataNode.ValueKind != JsonValueKind.Object)
            return null;

        if (!dataNode.TryGetProperty("error", out var errorEl) || errorEl.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined)
            return null;

        // 与 Flutter 一致：error 存在 + error 非空则 Fail；error 为非对象时仍统一当 -999（见 AICommonApi）。
        if (errorEl.ValueKind != JsonValueKind.Object)
            return -999;

        if (errorEl.TryGetProperty("details", out var detailsEl) && detailsEl.ValueKind == JsonValueKind.Object)
        {
            // Properties are visited in document order, and detail entries whose code is not an
            // int-range number or an integer string are skipped rather than treated as the answer.
            foreach (var prop in detailsEl.EnumerateObject())
            {
                if (prop.Value.ValueKind != JsonValueKind.Object) continue;
                if (!prop.Value.TryGetProperty("code", out var codeEl)) continue;
                var code = ReadCode(codeEl);
                if (code is { } c)
                    return c;
            }
        }

        if (errorEl.TryGetProperty("code", out var ecEl))
        {
            var code = ReadCode(ecEl);
            // A present but unreadable error.code, such as 1.5 or "abc", still counts as failure
            // and falls back to -999.
            return code ?? -999;
        }

        return -999;
    }

    /// <summary>
    /// Always returns a DTO. A 401 maps directly without reading the body; other non-200 statuses
    /// map the body's code, or -999, with "http=&lt;status&gt;" as detail when none is given. A 200
    /// with no error object maps -999 tagged "empty-or-unparsed". Example: status 500 with
    /// {"error":{"code":102002}} maps 102002 with detail "http=500".
    /// </summary>
    public static AiCommonErrorDto ToErrorDto(int statusCode, string? dataJson, string? detail = null)
    {
        if (!IsTransportOk(statusCode))
        {
            if (statusCode == 401)
                return AiCommonErrorPolicy.Map(401, detail);

            var biz = TryExtractBusinessErrorCode(dataJson);
            if (biz is { } b)
                return AiCommonErrorPolicy.Map(b, detail ?? $"http={statusCode}");

            return AiCommonErrorPolicy.Map(-999, detail ?? $"http={statusCode}");
        }

        var code = TryExtractBusinessErrorCode(dataJson);
        if (code is { } c)
            return AiCommonErrorPolicy.Map(c, detail);
        return AiCommonErrorPolicy.Map(-999, detail ?? "empty-or-unparsed");
    }

    /// <summary>
    /// 解析单条 FusionHistory 或云端 <c>{ "data": { ... } }</c> Result 包装形式。
    /// </summary>
    public static AiCommonHistoryRecord? TryParseHistoryRecord(string? dataJson)
    {
        if (string.IsNullOrWhiteSpace(dataJson))
            return null;
        try
        {
            using var doc = JsonDocument.Parse(dataJson);
            return ParseHistoryRecord(ResolveDataNode(doc.RootElement));
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Only "id" is required, as a readable int64. Missing or unreadable type and status become 0
    /// because those results are discarded, while errorCode stays null so absent can be told from
    /// zero.
    /// </summary>
    public static AiCommonHistoryRecord? ParseHistoryRecord(JsonElement node)
    {
        if (node.ValueKind != JsonValueKind.Object)
            return null;
        if (!TryGetInt64(node, "id", out var historyId))
            return null;
        _ = TryGetInt32(node, "type", out var type);
        _ = TryGetInt32(node, "status", out var status);
        int? errorCode = null;
        if (TryGetInt32(node, "errorCode", out var ec))
            errorCode = ec;

        string? taskId = null;
        if (node.TryGetProperty("taskId", out var tidEl) && tidEl.ValueKind == JsonValueKind.String)
            taskId = tidEl.GetString();

        string? resultData = null;
        if (node.TryGetProperty("resultData", out var rdEl))
        {
            // resultData is kept as text: objects and arrays as raw JSON, strings unescaped;
            // numbers, booleans and null are dropped.
            resultData = rdEl.ValueKind switch
            {
                JsonValueKind.Object or JsonValueKind.Array => rdEl.GetRawText(),
                JsonValueKind.String => rdEl.GetString(),
                _ => null,
            };
        }

        string? progressStepName = null;
        int? progressStepIndex = null;
        string? narrationText = null;
        if (node.TryGetProperty("beautifyProgress", out var bpEl) && bpEl.ValueKind == JsonValueKind.Object)
        {
            if (bpEl.TryGetProperty("currentStep", out var csEl) && csEl.ValueKind == JsonValueKind.String)
                progressStepName = csEl.GetString();
            if (TryGetInt32(bpEl, "currentStepIndex", out var csi))
                progressStepIndex = csi;
            if (bpEl.TryGetProperty("narrations", out var narEl) && narEl.ValueKind == JsonValueKind.Array)
            {
                // Each non-blank text overwrites the previous one, so the last narration in the
                // array is kept.
                foreach (var item in narEl.EnumerateArray())
                {
                    if (item.ValueKind != JsonValueKind.Object) continue;
                    if (!item.TryGetProperty("text", out var txtEl) || txtEl.ValueKind != JsonValueKind.String)
                        continue;
                    var txt = txtEl.GetString();
                    if (!string.IsNullOrWhiteSpace(txt))
                        narrationText = txt;
                }
            }
        }

        return new AiCommonHistoryRecord
        {
            Id = historyId,
            Type = type,
            Status = status,
            ErrorCode = errorCode,
            TaskId = taskId,
            ResultData = resultData,
            ProgressStepName = progressStepName,
            ProgressCloudStepIndex = progressStepIndex,
            ProgressNarration = narrationText,
        };
    }

    /// <summary>
    /// 与 Flutter Web <c>parseHistoryResponseFromCloud</c> 一致：根为 Result 包装时读 <c>value</c>，
    /// 部分后端会将单条 FusionHistory 直接包在 value[0]。
    /// </summary>
    public static AiCommonHistoryRecord? TryParseHistoryStatusFirst(string? dataJson, long expectedId)
    {
        if (string.IsNullOrWhiteSpace(dataJson))
            return null;
        try
        {
            using var doc = JsonDocument.Parse(dataJson);
            var node = ResolveDataNode(doc.RootElement);
            if (node.ValueKind != JsonValueKind.Object)
                return null;
            if (!node.TryGetProperty("value", out var valueArr)
                || valueArr.ValueKind != JsonValueKind.Array)
                return null;
            // The first item whose parsed id equals expectedId is returned; items that are not
            // objects or lack an id are skipped.
            foreach (var item in valueArr.EnumerateArray())
            {
                var rec = ParseHistoryRecord(item);
                if (rec is not null && rec.Id == expectedId)
                    return rec;
            }

            // With no match, a single-element array still returns that element even though its id
            // differs; zero or several elements give null.
            return valueArr.GetArrayLength() == 1 ? ParseHistoryRecord(valueArr[0]) : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    public static IReadOnlyList<AiCommonBeautifyStyleItem> ParseBeautifyStyles(string? dataJson)
    {
        var list = new List<AiCommonBeautifyStyleItem>();
        if (string.IsNullOrWhiteSpace(dataJson))
            return list;
        try
        {
            using var doc = JsonDocument.Parse(dataJson);
            var node = ResolveDataNode(doc.RootElement);
            JsonElement arr;
            // The styles array is either the unwrapped node itself or its "value" property;
            // anything else yields an empty list.
            if (node.ValueKind == JsonValueKind.Array)
                arr = node;
            else if (node.ValueKind == JsonValueKind.Object
                     && node.TryGetProperty("value", out var va)
                     && va.ValueKind == JsonValueKind.Array)
                arr = va;
            else
                return list;

            foreach (var item in arr.EnumerateArray())
            {
                if (item.ValueKind != JsonValueKind.Object) continue;
                // Items need a non-blank string id; type defaults to an empty string, and icon and
                // names stay null when missing.
                if (!item.TryGetProperty("id", out var idEl) || idEl.ValueKind != JsonValueKind.String)
                    continue;
                var id = idEl.GetString();
                if (string.IsNullOrWhiteSpace(id)) continue;

                var typeStr = string.Empty;
                if (item.TryGetProperty("type", out var tEl) && tEl.ValueKind == JsonValueKind.String)
                    typeStr = tEl.GetString() ?? string.Empty;

                string? icon = null;
                if (item.TryGetProperty("icon", out var iEl) && iEl.ValueKind == JsonValueKind.String)
                    icon = iEl.GetString();

                Dictionary<string, string>? names = null;
                if (item.TryGetProperty("names", out var namesEl) && namesEl.ValueKind == JsonValueKind.Object)
                {
                    names = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
                    foreach (var p in namesEl.EnumerateObject())
                    {
                        if (p.Value.ValueKind != JsonValueKind.String) continue;
                        // Keys are lowercased and compared ignoring case, so "zh-CN" and "zh-cn"
                        // collide and the later one in document order wins.
                        names[p.Name.ToLowerInvariant()] = p.Value.GetString() ?? string.Empty;
                    }
                }

                list.Add(new AiCommonBeautifyStyleItem
                {
                    Id = id,
                    Type = typeStr,
                    Icon = icon,
                    Names = names,
                });
            }
        }
        catch (JsonException)
        {
            // 静默：返回已部分解析的列表
        }

        return list;
    }

    /// <summary>
    /// Any present "data" is unwrapped, even null or an array, so {"data":null} resolves to a null
    /// element and the callers' object checks then reject it.
    /// </summary>
    private static JsonElement ResolveDataNode(JsonElement root)
    {
        if (root.ValueKind == JsonValueKind.Object
            && root.TryGetProperty("data", out var inner)
            && inner.ValueKind != JsonValueKind.Undefined)
            return inner;

        return root;
    }

    /// <summary>
    /// Fractional or out-of-int-range numbers, non-integer strings, booleans and null all give
    /// null.
    /// </summary>
    private static int? ReadCode(JsonElement el)
    {
        switch (el.ValueKind)
        {
            case JsonValueKind.Number:
                return el.TryGetInt32(out var n) ? n : null;
            case JsonValueKind.String:
                return int.TryParse(el.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed)
                    ? parsed
                    : null;
            default:
                return null;
        }
    }

    private static bool TryGetInt32(JsonElement obj, string name, out int value)
    {
        value = 0;
        if (!obj.TryGetProperty(name, out var el))
            return false;
        if (el.ValueKind == JsonValueKind.Number && el.TryGetInt32(out value))
            return true;
        if (el.ValueKind == JsonValueKind.String
            && int.TryParse(el.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out value))
            return true;
        return false;
    }

    private static bool TryGetInt64(JsonElement obj, string name, out long value)
    {
        value = 0L;
        if (!obj.TryGetProperty(name, out var el))
            return false;
        if (el.ValueKind == JsonValueKind.Number && el.TryGetInt64(out value))
            return true;
        if (el.ValueKind == JsonValueKind.String
            && long.TryParse(el.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out value))
            return true;
        return false;
    }
}
