/*
 * Produces the JSON capture string for a colorful-text widget. It works on the objects returned by
 * iJsonConvert.CopyObject rather than on the caller's arguments, and rewrites the scroll speed to
 * its preview value. It then attaches the media info as the widget's metadata and serializes the
 * dictionary that CaptureContentDicBuilder builds from it.
 */
using System;
using Newtonsoft.Json;
using Brireria.Base.Utils.Helper;
using Brireria.Core.Program.Model.Data;
using Brireria.Core.Program.Models.JsonModel;
using Brireria.Core.Program.Models.JsonModel.ColorfulText;

namespace Brireria.Core.Program.Helper;

public static class ColorfulTextCaptureContentBuilder
{
    public static string Build(WidgetData widget,
        ColorfulTextMediaInfo colorfulTextInfo,
        Layout? captureLayout = null)
    {
        ArgumentNullException.ThrowIfNull(widget);
        ArgumentNullException.ThrowIfNull(colorfulTextInfo);

        // A null result from the copy raises InvalidOperationException instead of building a
        // partial capture.
        var widgetCopy = iJsonConvert.CopyObject<WidgetData>(widget)
                         ?? throw new InvalidOperationException("Copy WidgetData failed");
        var metadataJson = iJsonConvert.CopyObject<ColorfulTextMediaInfo>(colorfulTextInfo)
                           ?? throw new InvalidOperationException("Copy ColorfulTextMediaInfo failed");

        // The speed is rewritten only when the whole ContentInfo, ScrollAttributes and Effect
        // chain exists; otherwise the metadata goes through unchanged.
        if (metadataJson?.ContentInfo?.ScrollAttributes?.Effect != null)
        {
            var effect = metadataJson.ContentInfo.ScrollAttributes.Effect;
            effect.Speed = AbsWidgetMetadata.GetPreviewSpeedByPix(effect.SpeedByPixelEnable, effect.Speed);
        }

        // The metadata is replaced on the copy, so the caller's widget keeps its original
        // metadata.
        widgetCopy.Metadata = metadataJson;

        var dic = CaptureContentDicBuilder.Build(widgetCopy, captureLayout);
        return JsonConvert.SerializeObject(dic);
    }
}
