/*
 * Checks the AI watermark that playlist conversion adds for AI-generated pictures. The first test
 * reads the overlay geometry from AiWatermarkImageGenerator.CreateOverlayLayout for each corner.
 * The second converts a scene through the Normal protocol and inspects both the scene, which
 * conversion changes in place, and the planlist's AiWaterMark entry for a plain device, a device
 * that draws the mark, a JT device and a switched-off mark. Both tests depend on the process-wide
 * CommonAppConfig switch and position, which each test instance captures when built and restores
 * in Dispose.
 */
using brireria.Core.Device.Model.Device;
using Brireria.Core.Program.Convert;
using Brireria.Core.Program.Models.JsonModel;
using Brireria.Core.Program.Watermark;
using Config;
using Xunit;
using static Program.Tests.Core.Convert.ProgramSamples;

namespace Program.Tests.Core.Watermark
{
    /// <summary>The AI watermark switch is process-wide, so conversions that read it run one at a time.</summary>
    [CollectionDefinition(Name, DisableParallelization = true)]
    public class AiWatermarkSwitchCollection
    {
        public const string Name = "AiWatermarkSwitch";
    }

    [Collection(AiWatermarkSwitchCollection.Name)]
    public class AiWatermarkTests : IDisposable
    {
        /// <summary>
        /// A fresh folder for each test instance holds the source picture that Publish writes, and
        /// Dispose removes it.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "aiwm-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// These are captured when xUnit builds the instance for a test, so Dispose puts back
        /// whatever the switch held before the test changed it.
        /// </summary>
        private readonly bool _enabled = CommonAppConfig.AiWatermarkEnabled;
        private readonly int _position = CommonAppConfig.AiWatermarkPosition;

        public void Dispose()
        {
            CommonAppConfig.AiWatermarkEnabled = _enabled;
            CommonAppConfig.AiWatermarkPosition = _position;
            // A folder that cannot be deleted is ignored, so cleanup does not fail a test that
            // passed.
            try { Directory.Delete(_dir, true); } catch (IOException) { }
        }

        [Fact]
        public void OverlaySitsHalfItsHeightFromTheChosenCornerInPercent()
        {
            // 1080 high: the mark is 33 px high (3 %, rounded up), 49 px wide, 17 px from the edges.
            var corners = Enumerable.Range(0, 4).Select(p => AiWatermarkImageGenerator.CreateOverlayLayout(1920, 1080, p))
                .Select(l => (l.x, l.y, l.width, l.height)).ToArray();

            // Worked for the bottom-right corner: x = (1920 − 17 − 49) / 1920 = 96.5625 % and y =
            // (1080 − 17 − 33) / 1080 = 95.3704 %, while the width is 49 / 1920 = 2.5521 % and the
            // height is 33 / 1080 = 3.0556 %. Positions 0 to 3 run top-left, top-right,
            // bottom-right, bottom-left.
            Assert.Equal(new[]
            {
                ("0.8854%", "1.5741%", "2.5521%", "3.0556%"),
                ("96.5625%", "1.5741%", "2.5521%", "3.0556%"),
                ("96.5625%", "95.3704%", "2.5521%", "3.0556%"),
                ("0.8854%", "95.3704%", "2.5521%", "3.0556%")
            }, corners);
            // A canvas without area or a position past the four corners gives no overlay.
            Assert.Null(AiWatermarkImageGenerator.CreateOverlayLayout(0, 1080, 0));
            Assert.Null(AiWatermarkImageGenerator.CreateOverlayLayout(1920, 1080, 4));
        }

        [Fact]
        public void AiMaterialGetsATopOverlayWindowUnlessTheDeviceDrawsTheMarkItself()
        {
            CommonAppConfig.AiWatermarkEnabled = true;
            // Position 2 is the bottom-right corner, so the overlay's y checked below is the
            // 95.3704 % from the layout test.
            CommonAppConfig.AiWatermarkPosition = 2;
            var icon = CommonFolderHelper.GetStartupPath(AiWatermarkConstants.IconFileName, "Images");
            // The overlay points at this icon file under the startup Images folder. A placeholder
            // is written only when no file exists there, and only that placeholder is deleted in
            // the finally block.
            bool iconAdded = !File.Exists(icon);
            if (iconAdded)
            {
                File.WriteAllText(icon, "icon");
            }
            try
            {
                // A plain device: the window is added above the others and its icon uploaded; the
                // protocol mark stays hidden so the mark is not drawn twice.
                var (planlist, media, scene) = Publish(Screen());
                var overlay = scene.Page.WidgetContainers.Last();
                // ZOrder 4 is one above the picture window's 3, which Publish sets, so the mark
                // lies on top.
                Assert.Equal(("ai-watermark-window", 4), (overlay.Name, overlay.ZOrder));
                Assert.Equal(("95.3704%", icon), (overlay.Layout.y, overlay.Contents.Widgets[0].OriginalDataSource));
                // The icon is queued in the media list for upload, under the file name that the
                // overlay widget refers to.
                Assert.Contains(media, m => m.Url == icon && m.FileName == overlay.Contents.Widgets[0].DataSource);
                Assert.Equal((2, false), (planlist.AiWaterMark.Position, planlist.AiWaterMark.Visible));

                // A device that draws the mark: no window, the protocol mark is shown.
                var drawing = Screen();
                // Setting PlayManager.AiWaterMark in the capabilities marks this device as one
                // that draws the mark itself.
                drawing.SFConfig = new SupportedFunctionConfig { ConfigInfo = new SupportedFunctionConfig.FunctionConfigInfo { PlayManager = new SupportedFunctionConfig.PlayManagerInfo { AiWaterMark = true } } };
                (planlist, media, scene) = Publish(drawing);
                Assert.DoesNotContain(scene.Page.WidgetContainers, c => c.Name == "ai-watermark-window");
                Assert.True(planlist.AiWaterMark.Visible);

                // A JT device and a switched-off mark get neither.
                var jt = Screen();
                // A Traffic block in the capabilities is what makes this a JT device.
                jt.SFConfig = new SupportedFunctionConfig { ConfigInfo = new SupportedFunctionConfig.FunctionConfigInfo { Traffic = new SupportedFunctionConfig.TrafficInfo() } };
                (planlist, _, scene) = Publish(jt);
                Assert.Null(planlist.AiWaterMark);
                // Only the picture window from Publish remains, so no overlay was added.
                Assert.Single(scene.Page.WidgetContainers);
                CommonAppConfig.AiWatermarkEnabled = false;
                (planlist, _, scene) = Publish(Screen());
                Assert.Null(planlist.AiWaterMark);
                Assert.Single(scene.Page.WidgetContainers);
            }
            finally
            {
                if (iconAdded)
                {
                    File.Delete(icon);
                }
            }
        }

        /// <summary>
        /// Builds a new 1920 × 1080 scene holding one AI-generated picture window at ZOrder 3 and
        /// converts it for the given device. A new scene on each call keeps an overlay from one
        /// conversion out of the next. ToJson fills the media list through ref with the files to
        /// upload.
        /// </summary>
        private (Planlist, List<DesUnit>, Brireria.Core.Program.Model.Data.SceneData) Publish(DeviceModel device)
        {
            var picture = Picture(MediaFile(_dir, "gen.png", "ai"), "cccccccccccccccccccccccccccccccc.png");
            picture.AiGenerated = true;
            var window = Container(Layout("0", "0", "1920", "1080"), picture);
            window.ZOrder = 3;
            var scene = Scene("p1", 5000, window);
            var media = new List<DesUnit>();
            var planlist = ConvertProtocolFactory.CreateProtocolConvert(ProtocolType.Normal)
                .ToJson(PlayList("pl-ai", "Ai", scene), device, ref media);
            return (planlist, media, scene);
        }
    }
}
