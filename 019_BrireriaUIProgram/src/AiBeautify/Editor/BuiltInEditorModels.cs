/*
 * Builds a default multiline text component and turns JSON selection messages from the editor into
 * typed selection records. The default text and font family each come from an external lookup and
 * fall back to a built-in literal when the lookup yields null or throws. TryParse first reads the
 * "selected" flag, then requires an element id, a type and a properties object, and then branches
 * into an image or a text selection. Each branch checks its own required properties through the
 * private TryGet helpers, and any missing or malformed field makes the whole parse fail.
 */
namespace Brireria.UI.Program.AiBeautify.Editor;

using System;
using System.Linq;
using System.Text.Json;

public sealed record AiBeautifyTextComponent(
    AiBeautifyEditorElementType ElementType,
    string Text,
    string FontFamily,
    double FontSize,
    string TextColor,
    bool IsMultiline)
{
    /// <summary>
    /// The getter builds a fresh record on every access and resolves the text and font again each
    /// time; 48 is the font size and "#FFFFFFFF" is opaque white in ARGB form.
    /// </summary>
    public static AiBeautifyTextComponent MultilineDefault =>
        new(
            AiBeautifyEditorElementType.Text,
            ResolveDefaultText(),
            ResolveDefaultFontFamily(),
            48d,
            "#FFFFFFFF",
            true);

    private static string ResolveDefaultFontFamily()
    {
        try
        {
            // A null font name and any exception from the font manager both lead to the same
            // fallback.
            return Brireria.Core.Program.Helper.CustomFontManager.DefaultFontName ?? "HONOR Sans CN";
        }
        catch
        {
            return "HONOR Sans CN";
        }
    }

    private static string ResolveDefaultText()
    {
        try
        {
            // The resource lookup is guarded the same way: a null result or a thrown exception
            // gives the built-in placeholder text.
            return Brireria.Base.Utils.Helper.ResourceDictionaryManager.GetResourceObj<string>("Program_Text_PleaseInput")
                   ?? "请输入文本";
        }
        catch
        {
            return "请输入文本";
        }
    }
}

public sealed record AiBeautifyEditorSelection(
    AiBeautifyEditorElementType ElementType,
    string? ElementId = null,
    string? ImageSource = null,
    string? DisplayName = null,
    string? Text = null,
    string? FontFamily = null,
    double? FontSize = null,
    string? TextColor = null)
{
    /// <summary>
    /// One shared instance stands for "nothing selected".
    /// </summary>
    public static AiBeautifyEditorSelection None { get; } = new(AiBeautifyEditorElementType.None);

    /// <summary>
    /// A false result means the message was malformed, while true with None means an explicit
    /// deselection. On every false return the out value is still None.
    /// </summary>
    public static bool TryParse(
        JsonElement data,
        out AiBeautifyEditorSelection selection)
    {
        selection = None;
        if (data.ValueKind != JsonValueKind.Object ||
            !TryGetBoolean(data, "selected", out var selected))
        {
            return false;
        }

        // Deselection returns success before any other field is read, so a message with only
        // "selected": false is valid.
        if (!selected) return true;

        if (!TryGetRequiredString(data, "elementId", out var elementId) ||
            !TryGetRequiredString(data, "type", out var elementType) ||
            !data.TryGetProperty("properties", out var properties) ||
            properties.ValueKind != JsonValueKind.Object)
        {
            return false;
        }

        // The type string is compared case-insensitively, and an image selection needs only a
        // non-blank "src".
        if (string.Equals(elementType, "image", StringComparison.OrdinalIgnoreCase))
        {
            if (!TryGetRequiredString(properties, "src", out var imageSource))
            {
                return false;
            }

            selection = new AiBeautifyEditorSelection(
                AiBeautifyEditorElementType.Image,
                elementId,
                imageSource,
                GetImageDisplayName(GetOptionalString(properties, "displayName"), imageSource));
            return true;
        }

        // Any type other than image or text fails here. The "text" value may be empty or
        // whitespace, unlike fontFamily and textColor, which must be non-blank.
        if (!string.Equals(elementType, "text", StringComparison.OrdinalIgnoreCase) ||
            !TryGetString(properties, "text", out var text) ||
            !TryGetRequiredString(properties, "fontFamily", out var fontFamily) ||
            !TryGetPositiveDouble(properties, "fontSize", out var fontSize) ||
            !TryGetRequiredString(properties, "textColor", out var textColor))
        {
            return false;
        }

        selection = new AiBeautifyEditorSelection(
            AiBeautifyEditorElementType.Text,
            elementId,
            Text: text,
            FontFamily: NormalizeAiFontFamily(fontFamily),
            FontSize: fontSize,
            TextColor: textColor);
        return true;
    }

    private static bool TryGetBoolean(
        JsonElement data,
        string propertyName,
        out bool value)
    {
        value = false;
        if (!data.TryGetProperty(propertyName, out JsonElement property) ||
            property.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
        {
            return false;
        }

        value = property.GetBoolean();
        return true;
    }

    private static bool TryGetRequiredString(
        JsonElement data,
        string propertyName,
        out string value)
    {
        // Whitespace-only strings are rejected, so the non-null promise made with "!" holds
        // whenever this returns true.
        return TryGetString(data, propertyName, out value!) && !string.IsNullOrWhiteSpace(value);
    }

    private static bool TryGetString(
        JsonElement data,
        string propertyName,
        out string? value)
    {
        value = null;
        // A JSON null has kind Null rather than String, so it fails this check just as a number or
        // an object would.
        return
            data.TryGetProperty(propertyName, out JsonElement property) &&
            property.ValueKind == JsonValueKind.String &&
            (value = property.GetString()) is not null;
    }

    private static string? GetOptionalString(JsonElement data, string propertyName)
    {
        return TryGetString(data, propertyName, out var value) ? value : null;
    }

    /// <summary>
    /// An explicit non-blank display name wins after trimming, and data URIs give no name. For
    /// example, "images/cat.png?v=2" is not absolute, so it loses "?v=2" and splits down to
    /// "cat.png".
    /// </summary>
    private static string? GetImageDisplayName(string? displayName, string imageSource)
    {
        if (!string.IsNullOrWhiteSpace(displayName))
        {
            return displayName.Trim();
        }

        if (imageSource.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        var path = imageSource;
        if (Uri.TryCreate(path, UriKind.Absolute, out var uri))
        {
            path = uri.LocalPath;
        }

        // Query or fragment markers are cut for relative sources too, because only absolute URIs
        // pass through LocalPath.
        var queryIndex = path.IndexOfAny(['?', '#']);
        if (queryIndex >= 0)
        {
            path = path[..queryIndex];
        }

        var fileName = path
            .Replace('\\', '/')
            .Split('/', StringSplitOptions.RemoveEmptyEntries)
            .LastOrDefault() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(fileName))
        {
            return null;
        }

        try
        {
            // Percent escapes in the file name are decoded, and the raw name is returned if
            // decoding throws.
            return Uri.UnescapeDataString(fileName);
        }
        catch (UriFormatException)
        {
            return fileName;
        }
    }

    /// <summary>
    /// Keeps a single family name from a CSS-style list. For example, "'Noto Sans'" gives Noto
    /// Sans, "\"A B\", serif" gives A B through the second branch, and "Arial, sans-serif" gives
    /// Arial.
    /// </summary>
    private static string NormalizeAiFontFamily(string fontFamily)
    {
        var normalized = fontFamily.Trim();
        if (normalized.Length >= 2 &&
            normalized[0] is '\'' or '"' &&
            normalized[^1] == normalized[0])
        {
            return normalized[1..^1].Trim();
        }

        if (normalized.StartsWith('"') || normalized.StartsWith('\''))
        {
            var quote = normalized[0];
            var end = normalized.IndexOf(quote, 1);
            // Empty quotes such as "\"\"" skip this branch and fall through to the comma split.
            if (end > 1)
            {
                return normalized[1..end].Trim();
            }
        }

        var commaIndex = normalized.IndexOf(',');
        var firstFamily = commaIndex >= 0 ? normalized[..commaIndex] : normalized;
        return firstFamily.Trim().Trim('\'', '"').Trim();
    }

    private static bool TryGetPositiveDouble(
        JsonElement data,
        string propertyName,
        out double value)
    {
        // NaN, infinities, zero and negative sizes are all rejected, and value stays the parsed
        // number even when the result is false.
        value = 0;
        return
            data.TryGetProperty(propertyName, out JsonElement property) &&
            property.ValueKind == JsonValueKind.Number &&
            property.TryGetDouble(out value) &&
            double.IsFinite(value) &&
            value > 0;
    }
}
