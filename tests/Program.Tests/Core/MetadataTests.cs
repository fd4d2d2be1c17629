using Brireria.Base.Utils.Helper;
using Brireria.Core.Program.Model.Data;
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
            var widget = iJsonConvert.DeserializeObject<WidgetData>(
                "{\"type\":\"VIDEO\",\"metadata\":{\"Volume\":40,\"loop\":true}}");

            var video = widget.GetMetadata<VideoMediaData>();
            video.Volume = 80;
            var saved = JObject.Parse(iJsonConvert.SerializeObject(widget))["metadata"];

            Assert.Equal(80, (int)saved["Volume"]);
            Assert.True((bool)saved["loop"]);
        }

        [Fact]
        public void PlainTextBecomesOneParagraphPerLineWithOneStyle()
        {
            var rich = new RichTextInfo("first\r\nsecond", 32);

            var attribute = Assert.Single(rich.Content.TextAttributes);
            Assert.Equal((0, 32), (attribute.Key, attribute.TextInfo.Font.Size));
            Assert.Equal(new[] { "first", "second" },
                rich.Content.Paragraphs.Select(p => Assert.Single(Assert.Single(p.Lines).Segs).Content));
        }
    }
}
