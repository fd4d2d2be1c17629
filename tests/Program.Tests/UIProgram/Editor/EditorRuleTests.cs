using Brireria.Base.Utils.Models;
using Brireria.Core.Program.Helper;
using Brireria.UI.Program.Helper;
using Brireria.UI.Program.ViewModel.RightProperty.Weather;
using Newtonsoft.Json;
using Xunit;

namespace Program.Tests.UIProgram.Editor
{
    public class EditorRuleTests
    {
        [Theory]
        [InlineData("", "12345678901234567890", true, 20)]
        [InlineData("", "123456789012345678901", false, 21)]
        [InlineData("12345678901234567890", "1234567890\r\n1234567890", false, 20)]
        [InlineData("1234567890", "12345\r\n67890", true, 10)]
        public void TextLength_CountsWithoutLineBreaksAndStopsGrowthAtTheLimit(string oldText, string newText, bool ok, int length)
        {
            Assert.Equal((ok, length), (TextLengthVerificationHelper.VerifyTextLength(oldText, newText, out var n), n));
        }

        [Fact]
        public void DeepCopy_GivesAnEqualButSeparateObject()
        {
            var source = new List<string> { "a", "b" };

            var copy = DeepCopyHelper.DeepCopy(source);

            Assert.Equal(source, copy);
            Assert.NotSame(source, copy);
        }

        [Fact]
        public void DisplayTopology_OlderEpochsAreStaleAndForeignPayloadsParseEmpty()
        {
            var tracker = new DisplayTopologyEpochTracker();
            var (source, epoch) = DisplayTopologyPayload.TryParse(new DisplayTopologyPayload("monitor", 2));
            tracker.OnTopologyTransition(epoch);
            tracker.OnTopologyTransition(DisplayTopologyPayload.TryParse(new DisplayTopologyPayload("monitor", 3)).epoch);

            Assert.Equal("monitor", source);
            Assert.False(tracker.IsGpuRestoreEpochCurrent(2));
            Assert.True(tracker.IsGpuRestoreEpochCurrent(3));
            Assert.Equal((string.Empty, 0), DisplayTopologyPayload.TryParse("not a payload"));
        }

        [Fact]
        public void PicturePreview_UsesTheFileWhileItExistsElseTheThumbnail()
        {
            var dir = Directory.CreateTempSubdirectory().FullName;
            try
            {
                var file = Path.Combine(dir, "a.png");
                var thumb = Path.Combine(dir, "a_thumb.png");
                File.WriteAllText(thumb, "t");
                Assert.Equal(thumb, MediaPreviewSourceHelper.ResolvePicturePreviewSource(file, thumb));

                File.WriteAllText(file, "f");
                Assert.Equal(file, MediaPreviewSourceHelper.ResolvePicturePreviewSource(file, thumb));
                Assert.Equal(string.Empty, MediaPreviewSourceHelper.ResolvePicturePreviewSource(null, null));
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void WeatherProperties_UseTheirJsonKeys()
        {
            var city = JsonConvert.DeserializeObject<CityProperty>("{\"cityNewCode\":\"101010100\",\"area\":{}}");
            var response = JsonConvert.DeserializeObject<CityProperty.WeatherCityResponse>("{\"status_code\":200,\"list\":[{}]}");
            var font = JsonConvert.SerializeObject(new FontProperty { TextColor = "#FFFFFF", StrokeEnable = true });

            Assert.Equal("101010100", city.CityNewCode);
            Assert.NotNull(city.AreaAttribute);
            Assert.Equal((200, 1), (response.StatusCode, response.CityList.Count));
            Assert.Contains("\"textColor\":\"#FFFFFF\"", font);
            Assert.Contains("\"strokeEnable\":true", font);
        }
    }
}
