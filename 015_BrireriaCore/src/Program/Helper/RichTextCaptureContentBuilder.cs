/*
 * Builds the JSON content string used to capture a rich text widget. It copies the widget and its
 * RichTextInfo, replaces any scroll effect speed with the value from GetPreviewSpeedByPix, and
 * attaches the copied metadata to the copied widget. It then serializes the dictionary that
 * CaptureContentDicBuilder builds from that copy and the optional capture layout.
 */
using Newtonsoft.Json;
using Brireria.Base.Utils.Helper;
using Brireria.Core.Program.Model.Data;
using Brireria.Core.Program.Models.JsonModel;
using Brireria.Core.Program.Models.JsonModel.RichText;

namespace Brireria.Core.Program.Helper;

/// <summary>
/// 多行文本（ARCH_TEXT）交给 grabtext 截图的内容 JSON，结构与 ColorfulTextCaptureContentBuilder 相同。
/// </summary>
public static class RichTextCaptureContentBuilder
{
    public static string Build(WidgetData widget,
        RichTextInfo richTextInfo,
        Layout? captureLayout = null)
    {
        // A null widget or metadata throws at once instead of producing empty content.
        ArgumentNullException.ThrowIfNull(widget);
        ArgumentNullException.ThrowIfNull(richTextInfo);

        // Copies, so the speed rewrite never touches the caller's widget or metadata.
        var widgetCopy = iJsonConvert.CopyObject<WidgetData>(widget)
                         ?? throw new InvalidOperationException("Copy WidgetData failed");
        var metadataJson = iJsonConvert.CopyObject<RichTextInfo>(richTextInfo)
                           ?? throw new InvalidOperationException("Copy RichTextInfo failed");

        // The speed is rewritten only when the content, display style, scroll attributes and
        // effect are all present; otherwise the copy is left as copied.
        var effect = metadataJson.Content?.DisplayStyle?.ScrollAttributes?.Effect;
        if (effect != null)
        {
            effect.Speed = AbsWidgetMetadata.GetPreviewSpeedByPix(effect.SpeedByPixelEnable, effect.Speed);
        }

        // The rewritten metadata must replace the copy's own metadata before the dictionary is
        // built, or the capture would use the original speed.
        widgetCopy.Metadata = metadataJson;

        var dic = CaptureContentDicBuilder.Build(widgetCopy, captureLayout);
        return JsonConvert.SerializeObject(dic);
    }
}
