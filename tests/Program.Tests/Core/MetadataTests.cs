/*
 * Checks three things: typed metadata views on WidgetData, stored names of MediaTypeEnum, and how
 * RichTextInfo builds rich text from plain text. The widget JSON goes through iJsonConvert in both
 * directions.
 */
using Brireria.Base.Utils.Helper;
using Brireria.Core.Program.Model.Data;
using Brireria.Core.Program.Models.Enums;
using Brireria.Core.Program.Models.JsonModel;
using Brireria.Core.Program.Models.JsonModel.RichText;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Program.Tests.Core
{
    public class MetadataTests
    {
        [Fact]
        public void TypedVideoMetadataKeepsTheFieldsTheProgramDoesNotRead()
        {
            // VideoMediaData is expected to read "Volume"; "loop" is the field this test expects
            // to be kept though the typed view does not read it.
            var widget = iJsonConvert.DeserializeObject<WidgetData>(
                "{\"type\":\"VIDEO\",\"metadata\":{\"Volume\":40,\"loop\":true}}");

            var video = widget.GetMetadata<VideoMediaData>();
            video.Volume = 80;
            // The edit made through the object returned by GetMetadata must reach the saved JSON
            // without being set back on the widget.
            var saved = JObject.Parse(iJsonConvert.SerializeObject(widget))["metadata"];

            Assert.Equal(80, (int)saved["Volume"]);
            Assert.True((bool)saved["loop"]);
        }

        [Fact]
        public void WidgetTypesKeepTheirStoredNameUnderTheOtherNamesCallersUse()
        {
            // The widget type is stored as the member's name; the other names share the value.
            foreach (var name in new[] { "PICTURE", "VIDEO", "GIF", "HTML", "RICH_TEXT", "ARCH_TEXT", "ANALOG_CLOCK",
                         "SIMPLE_RSS", "SIMPLE_WEATHER", "STREAM_VIDEO", "PICTURE_GROUP", "RT_MEDIA", "COLORFUL_TEXT",
                         "COUNT_TIMER", "AUDIO", "STREAM_MEDIA", "HDMI", "COUNT_DOWNER", "WidgetContainer", "OfficeControl",
                         "TABLE", "DATABASE", "None", "DIGITAL_CLOCK", "BORDER", "Bin", "MedialistMedia", "JT437",
                         "ModelJT437", "SPLIT_SYNC_PICTURE", "All", "WidgetContainerFold", "CrossLineWidgetContainer",
                         "SingleLineText", "SingleLineColorfulText", "TimerCountDown", "TimerCountUp", "FONT", "Page",
                         "图片", "视频", "动图", "实时媒体", "天气", "富文本", "多彩文本", "指针时钟", "翻页时钟", "表格", "数据表",
                         "石英时钟", "电子时钟", "倒计时" })
            {
                // Each name is parsed and printed back. A name that changes here would be stored
                // differently from the one that was read.
                Assert.Equal(name, Enum.Parse<MediaTypeEnum>(name).ToString());
            }
            // Rich shares its value with ARCH_TEXT, and ToString gives the stored name.
            Assert.Equal("ARCH_TEXT", MediaTypeEnum.Rich.ToString());
        }

        [Fact]
        public void PlainTextBecomesOneParagraphPerLineWithOneStyle()
        {
            // The CRLF splits the text into two paragraphs, and 32 becomes the font size of the
            // only style.
            var rich = new RichTextInfo("first\r\nsecond", 32);

            var attribute = Assert.Single(rich.Content.TextAttributes);
            Assert.Equal((0, 32), (attribute.Key, attribute.TextInfo.Font.Size));
            Assert.Equal(new[] { "first", "second" },
                rich.Content.Paragraphs.Select(p => Assert.Single(Assert.Single(p.Lines).Segs).Content));
        }
    }
}
