/*
 * Checks rules the Normal converter applies while writing a playlist file. These rules correct
 * play windows and repeat counts, derive upload names and md5s for media, move page-level widgets
 * into their own containers, skip widgets with no upload name, and fold programs wider than the
 * device. The last test covers the null results and exceptions for input that cannot be converted.
 * PlaylistFile converts a playlist and parses only its first playlist unit. AnyWindow supplies a
 * full-screen picture container. Each test instance writes its media into its own temp folder,
 * which Dispose removes.
 */
using Brireria.Core.Program.Convert;
using Brireria.Core.Program.Model.Data;
using Brireria.Core.Program.Models.JsonModel;
using Newtonsoft.Json.Linq;
using Nova.GrabText;
using Xunit;
using static Program.Tests.Core.Convert.ProgramSamples;

namespace Program.Tests.Core.Convert
{
    /// <summary>Rules the playlist file rests on: play windows, repeat counts, upload names, bad input.</summary>
    [Collection(Program.Tests.Core.Watermark.AiWatermarkSwitchCollection.Name)]
    public class ConvertRuleTests : IDisposable
    {
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "convrule-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            try { Directory.Delete(_dir, true); } catch (IOException) { }
        }

        /// <summary>
        /// Each call rewrites p.png in the test folder, so the calls can repeat freely.
        /// </summary>
        private WidgetContainerData AnyWindow() =>
            Container(Layout("0", "0", "1920", "1080"), Picture(MediaFile(_dir, "p.png", "p"), "dddddddddddddddddddddddddddddddd.png"));

        /// <summary>
        /// The media list and the other units are discarded; only the first playlist's JSON is
        /// returned.
        /// </summary>
        private static JObject PlaylistFile(PlayListData playList)
        {
            var media = new List<DesUnit>();
            var planlist = ConvertProtocolFactory.CreateProtocolConvert(ProtocolType.Normal).ToJson(playList, Screen(), ref media);
            return JObject.Parse(planlist.Playlists[0].Protocol);
        }

        [Fact]
        public void PlayWindowsGoOutCorrected()
        {
            // Not forever: dates kept, an end in the last minute runs to its last second, and later
            // windows take the first window's dates.
            var dated = Scene("dated", 5000, AnyWindow());
            // Worked example: the first end, 23:59:10, becomes 23:59:59. The second window's 2020
            // dates give way to the first window's dates, so 12:00–13:00 runs from 2025-03-01 to
            // 2025-05-01.
            dated.Constraints = new List<Constraints>
            {
                Window("2025-03-01T08:30:00Z+08:00", "2025-05-01T23:59:10Z+08:00", true),
                Window("2020-01-01T12:00:00Z+08:00", "2020-01-02T13:00:00Z+08:00", true)
            };
            // Forever: only the times stay, between the fixed outer dates; 24:00:00 is left alone.
            var forever = Scene("forever", 5000, AnyWindow());
            // The dates expected below are 1970-01-01 and 4012-01-01 in place of 2025-03-01, and
            // the 24:00:00 end stays as written.
            forever.Constraints = new List<Constraints> { Window("2025-03-01T08:30:00Z+08:00", "2025-03-01T24:00:00Z+08:00", false) };
            // A page set to play zero times plays once.
            forever.RepeatCount = 0;

            var scenes = PlaylistFile(PlayList("pl-w", "Windows", dated, forever))["sceneItems"];

            Assert.Equal(new[]
            {
                ("2025-03-01T08:30:00Z+08:00", "2025-05-01T23:59:59Z+08:00"),
                ("2025-03-01T12:00:00Z+08:00", "2025-05-01T13:00:00Z+08:00")
            }, scenes[0]["constraints"].Select(c => ((string)c["startTime"], (string)c["endTime"])));
            Assert.Equal(("1970-01-01T08:30:00Z+08:00", "4012-01-01T24:00:00Z+08:00"),
                ((string)scenes[1]["constraints"][0]["startTime"], (string)scenes[1]["constraints"][0]["endTime"]));
            // The isNotForever flag only steers the correction and is not written into the file.
            Assert.DoesNotContain(scenes.SelectMany(s => s["constraints"]), c => c["isNotForever"] != null);
            // A RepeatCount of 0 is written as 1.
            Assert.Equal(1, (int)scenes[1]["repeatCount"]);
        }

        [Fact]
        public void MediaIsUploadedUnderItsMd5AndPageWidgetsGetTheirOwnWindow()
        {
            // The upload name ends in "For1080"; the expected md5 is only its first 32 characters.
            var window = Container(Layout("0", "0", "960", "1080"),
                Picture(MediaFile(_dir, "big.png", "big"), "eeeeeeeeeeeeeeeeeeeeeeeeeeeeeeeeFor1080.png"));
            var scene = Scene("p1", 5000, window);
            var loose = Picture(MediaFile(_dir, "loose.png", "loose"), "ffffffffffffffffffffffffffffffff.png");
            // In pixels on the 1920x1080 program this is the right half, expected below as 50%,
            // 0%, 50% and 100%.
            loose.Layout = Layout("960", "0", "960", "1080");
            // The widget is added to the page itself, not to a container.
            scene.Page.Widgets.Add(loose);
            var media = new List<DesUnit>();

            var planlist = ConvertProtocolFactory.CreateProtocolConvert(ProtocolType.Normal).ToJson(PlayList("pl-m", "Media", scene), Screen(), ref media);

            // A 1080 copy is uploaded under the md5 of its source.
            Assert.Equal(new[] { ("eeeeeeeeeeeeeeeeeeeeeeeeeeeeeeeeFor1080.png", "eeeeeeeeeeeeeeeeeeeeeeeeeeeeeeee"), ("ffffffffffffffffffffffffffffffff.png", "ffffffffffffffffffffffffffffffff") },
                media.Select(m => (m.FileName, m.Md5)).OrderBy(m => m.FileName));
            // The page-level picture now sits in a window of its own, placed as it was, in percent.
            var page = JObject.Parse(planlist.Playlists[0].Protocol).SelectToken("sceneItems[0].page");
            // The page-level widget list comes out empty once its widget has moved.
            Assert.Empty(page["widgets"]);
            var windows = page["widgetContainers"];
            // The original container comes first and the new one is appended after it.
            Assert.Equal(2, windows.Count());
            var own = windows[1]["contents"]["widgets"][0];
            Assert.Equal("ffffffffffffffffffffffffffffffff.png", (string)own["dataSource"]);
            var layout = windows[1]["layout"];
            Assert.Equal(("50%", "0%", "50%", "100%"), ((string)layout["x"], (string)layout["y"], (string)layout["width"], (string)layout["height"]));
        }

        [Fact]
        public void AWidgetWithoutAnUploadNameDoesNotStopTheWidgetsAfterIt()
        {
            // An empty string as the upload name.
            var unnamed = Picture(MediaFile(_dir, "u.png", "u"), "");
            var named = Picture(MediaFile(_dir, "n.png", "n"), "cccccccccccccccccccccccccccccccc.png");
            var media = new List<DesUnit>();

            // The static widget conversion is called directly, with no playlist around it.
            BaseConvertProtocol.Convert_Widgets(new List<WidgetData> { unnamed, named }, ref media);

            // The unnamed picture adds nothing, and the named picture after it is still listed.
            Assert.Equal(new[] { "cccccccccccccccccccccccccccccccc.png" }, media.Select(m => m.FileName));
        }

        [Fact]
        public void AProgramWiderThanTheDeviceCanShowIsCutFromFullScreenWindows()
        {
            // The window sits at x 960 and is 960 wide on a 1920-wide program.
            var window = Container(Layout("960", "0", "960", "1080"), Picture(MediaFile(_dir, "w.png", "w"), "99999999999999999999999999999999.png"));
            var device = Screen();
            // Any MaxWidth below the program's 1920 width triggers folding.
            device.MaxWidth = 1280;
            var media = new List<DesUnit>();

            var planlist = ConvertProtocolFactory.CreateProtocolConvert(ProtocolType.Normal)
                .ToJson(PlayList("pl-long", "Long", Scene("p1", 5000, window)), device, ref media);

            var container = JObject.Parse(planlist.Playlists[0].Protocol).SelectToken("sceneItems[0].page.widgetContainers[0]");
            // The container is stretched to the full width, x 0% and width 100%.
            Assert.Equal(("0%", "100%"), ((string)container["layout"]["x"], (string)container["layout"]["width"]));
            var rect = container["contents"]["widgets"][0]["fold"]["sourceRect"];
            // The fold's sourceRect keeps the window's original pixel rectangle inside the
            // program.
            Assert.Equal((960, 0, 960, 1080), ((int)rect["startX"], (int)rect["startY"], (int)rect["width"], (int)rect["height"]));
        }

        [Fact]
        public void NothingToConvertGivesNoPlanlistAndUnknownProtocolsAreRefused()
        {
            var media = new List<DesUnit>();
            var converter = ConvertProtocolFactory.CreateProtocolConvert(ProtocolType.Normal);

            // A null device gives a null planlist rather than an exception.
            Assert.Null(converter.ToJson(PlayList("pl-x", "X", Scene("p", 1000, AnyWindow())), null, ref media));
            // A schedule with no relations and no playlists gives null.
            Assert.Null(converter.ToJson(new ScheduleData { Name = "empty" }, Screen(), new List<PlayListData>(), ref media));
            // A protocol value the factory has no converter for throws.
            Assert.Throws<NotImplementedException>(() => ConvertProtocolFactory.CreateProtocolConvert((ProtocolType)7));
            // The overload with a capture service refuses a null service.
            Assert.Throws<ArgumentNullException>(() => ConvertProtocolFactory.CreateProtocolConvert(ProtocolType.Normal, (IGrabTextCaptureService)null));
            // A JT page without a play time cannot become a traffic item.
            var jt = PlayList("pl-jt", "Jt", Scene("p", 1000, AnyWindow()));
            // Clearing the page duration leaves the JT converter nothing to write as the item's
            // play time.
            jt.SceneItems[0].Duration = null;
            Assert.Null(ConvertProtocolFactory.CreateProtocolConvert(ProtocolType.JT).ToJson(jt, Screen(), ref media));
            // None of the refused or null conversions above added anything to media.
            Assert.Empty(media);
        }
    }
}
