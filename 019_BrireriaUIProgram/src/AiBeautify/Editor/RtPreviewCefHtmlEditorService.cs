/*
 * Holds the data shapes and native bridge for a CEF-hosted HTML editor. Records carry editor
 * events and the results of load, persist and command calls. A converter fixes the JSON wire names
 * of the placement kind. A thin adapter hands JSON request strings to the preview DLL and returns
 * its integer status.
 */
using Brireria.UI.Program.qt;
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Brireria.UI.Program.AiBeautify.Editor;

public sealed record RtPreviewCefEvent(
    string Name,
    string RequestId,
    string WindowId,
    string SessionId,
    bool? Success,
    string? ErrorCode,
    string? ErrorMessage,
    JsonElement? Data);

public sealed record HtmlEditorLoadResult(bool Success, string? ErrorCode = null, string? ErrorMessage = null);

public sealed record HtmlEditorPersistResult(bool Success, string? ErrorCode = null, string? ErrorMessage = null);

public sealed record HtmlEditorCommandResult(
    bool Success,
    string? ErrorCode = null,
    string? ErrorMessage = null,
    JsonElement? Data = null);

internal sealed class HtmlEditorPlacementKindJsonConverter : JsonConverter<HtmlEditorPlacementKind>
{
    public override HtmlEditorPlacementKind Read(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options)
    {
        // Only "center" and "viewportPoint" are accepted; any other string, or a JSON null that
        // GetString returns as null, throws JsonException.
        return reader.GetString() switch
        {
            "center" => HtmlEditorPlacementKind.Center,
            "viewportPoint" => HtmlEditorPlacementKind.ViewportPoint,
            _ => throw new JsonException("不支持的 HTML 编辑器放置方式。"),
        };
    }

    public override void Write(
        Utf8JsonWriter writer,
        HtmlEditorPlacementKind value,
        JsonSerializerOptions options)
    {
        // Mirrors Read so both values round-trip; an enum value outside the two named members
        // throws rather than writing an unknown name.
        writer.WriteStringValue(value switch
        {
            HtmlEditorPlacementKind.Center => "center",
            HtmlEditorPlacementKind.ViewportPoint => "viewportPoint",
            _ => throw new JsonException("不支持的 HTML 编辑器放置方式。"),
        });
    }
}

/// <summary>
/// Each method forwards the request JSON unchanged to the matching RtPreviewDll function and
/// returns its int result unchanged, with no checking here.
/// </summary>
internal sealed class RtPreviewCefNativeApi : IRtPreviewCefNativeApi
{
    public void SetEventCallback(RtPreviewDll.CefWebEventCallback callback)
    {
        RtPreviewDll.SetOnCefWebEvent(callback);
    }

    public int Create(string requestJson)
    {
        return RtPreviewDll.CreateCefWebEditor(requestJson);
    }

    public int Destroy(string requestJson)
    {
        return RtPreviewDll.DestroyCefWebEditor(requestJson);
    }

    public int SendCommand(string requestJson)
    {
        return RtPreviewDll.SendCefWebCommand(requestJson);
    }

    public int Export(string requestJson)
    {
        return RtPreviewDll.ExportCefWebEditor(requestJson);
    }
}
