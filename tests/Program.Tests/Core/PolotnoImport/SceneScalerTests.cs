/*
 * Exercises SceneScaler.Scale on a scene already fitted onto 1920x1080, covering the default fit
 * mode, stretch mode and the failure codes. Fit recovers design coordinates from the stored design
 * size and the old screen, then places them on the new screen with the bars centred. Scale returns
 * a new scene and leaves its input as it was, and scaling the result back reproduces the first
 * layout. Stretch scales each axis from the current screen; text follows the smaller factor, with
 * floors on size. The helpers build layouts, styled rich text and containers in the shape the
 * scaler reads.
 */
using Brireria.Core.Program.Model.Data;
using Brireria.Core.Program.Models.JsonModel;
using Brireria.Core.Program.Models.JsonModel.RichText;
using Brireria.Core.Program.PolotnoImport.Model;
using Brireria.Core.Program.PolotnoImport.Scale;
using Xunit;

namespace Program.Tests.Core.PolotnoImport
{
    public class SceneScalerTests
    {
        /// <summary>
        /// Builds a layout with its reference screen size and integer coordinates, which Layout
        /// holds as strings.
        /// </summary>
        private static Layout Px(double screenW, double screenH, int x, int y, int w, int h)
        {
            var layout = new Layout { screenWidth = screenW, screenHeight = screenH };
            layout.Setxyzwh(x.ToString(), y.ToString(), w.ToString(), h.ToString());
            return layout;
        }

        private static (string, string, string, string, double, double) Of(Layout l)
            => (l.x, l.y, l.width, l.height, l.screenWidth, l.screenHeight);

        /// <summary>
        /// Rich text "Hi" with letter spacing 10 on both the run and the paragraph and an enabled 4
        /// px stroke, so each value the scaler changes starts away from its default.
        /// </summary>
        private static WidgetData Text(int fontSize)
        {
            var rich = new RichTextInfo("Hi", fontSize);
            var tp = rich.Content.TextAttributes[0].TextInfo;
            tp.LetterSpacing = 10;
            tp.StrokeEnable = true;
            tp.StrokeWidth = 4;
            rich.Content.Paragraphs[0].LetterSpacing = 10;
            return new WidgetData { Type = "ARCH_TEXT", Metadata = rich };
        }

        private static WidgetContainerData Container(Layout layout, params WidgetData[] widgets)
        {
            var container = new WidgetContainerData { Layout = layout };
            foreach (var w in widgets)
                container.Contents.Widgets.Add(w);
            return container;
        }

        /// <summary>
        /// A 1000x500 design imported onto 1920x1080 (scale 1.92, 60 px bars top and bottom): one
        /// text container at design (100,50,200,100) and one two-picture group at (500,0,500,500).
        /// </summary>
        private static SceneData ImportedScene()
        {
            // Group children are laid out against the group's 960x960 box, not against the screen.
            var pic1 = new WidgetData { Type = "PICTURE", Layout = Px(960, 960, 0, 0, 480, 960) };
            var pic2 = new WidgetData { Type = "PICTURE", Layout = Px(960, 960, 480, 0, 480, 960) };
            var scene = new SceneData
            {
                Uuid = Guid.NewGuid(),
                PolotnoDesignWidth = 1000,
                PolotnoDesignHeight = 500,
                Page = new PageData(),
            };
            // Design (100,50,200,100) at scale 1.92 plus the 60 px top bar gives x 192, y 50 x
            // 1.92 + 60 = 156, and size 384x192.
            scene.Page.WidgetContainers.Add(Container(Px(1920, 1080, 192, 156, 384, 192), Text(48)));
            // Design (500,0,500,500) gives 960, 0 + 60, 960, 960.
            scene.Page.WidgetContainers.Add(Container(Px(1920, 1080, 960, 60, 960, 960), pic1, pic2));
            return scene;
        }

        /// <summary>
        /// Font and spacing of the first run of the container's first widget.
        /// </summary>
        private static TextInfo TextOf(WidgetContainerData c) => c.Contents.Widgets[0].GetMetadata<RichTextInfo>().Content.TextAttributes[0].TextInfo;

        [Fact]
        public void FitGoesBackToTheDesignAndOutToTheNewScreenWithCentredBars()
        {
            var scene = ImportedScene();

            // For the text container: x 100 x 1.08 = 108, y 50 x 1.08 + 690 = 744, size 216x108.
            var result = SceneScaler.Scale(scene, 1080, 1920);

            Assert.True(result.Success);
            var text = result.Value.Page.WidgetContainers[0];
            var group = result.Value.Page.WidgetContainers[1];
            // Target 1080x1920: scale 1.08, bar of 690 px above and below.
            Assert.Equal(("108", "744", "216", "108", 1080d, 1920d), Of(text.Layout));
            // The text widget fills its container and takes the container's size as its reference
            // screen.
            Assert.Equal(("0", "0", "216", "108", 216d, 108d), Of(text.Contents.Widgets[0].Layout));
            Assert.Equal(("540", "690", "540", "540", 1080d, 1920d), Of(group.Layout));
            // Group children keep their place; only their reference size follows the container.
            Assert.Equal(("480", "0", "480", "960", 540d, 540d), Of(group.Contents.Widgets[1].Layout));
            // Text follows the ratio of the two fits, 1.08 / 1.92 = 0.5625.
            var tp = TextOf(text);
            // 48 x 0.5625 = 27; letter spacing 10 x 0.5625 = 5.625 rounds to 6; stroke 4 x 0.5625
            // = 2.25 rounds to 2.
            Assert.Equal((27, 6, 2), (tp.Font.Size, tp.LetterSpacing, tp.StrokeWidth));
            Assert.Equal(6, text.Contents.Widgets[0].GetMetadata<RichTextInfo>().Content.Paragraphs[0].LetterSpacing);
            // The design size is carried onto the result, which is what lets the result be scaled
            // again.
            Assert.Equal((1000, 500), (result.Value.PolotnoDesignWidth.Value, result.Value.PolotnoDesignHeight.Value));
            // The caller's scene is untouched.
            Assert.Equal(("192", "156", "384", "192", 1920d, 1080d), Of(scene.Page.WidgetContainers[0].Layout));
            Assert.Equal(48, TextOf(scene.Page.WidgetContainers[0]).Font.Size);

            // Scaling the result back lands on the first placement again.
            var back = SceneScaler.Scale(result.Value, 1920, 1080);
            Assert.Equal(("192", "156", "384", "192", 1920d, 1080d), Of(back.Value.Page.WidgetContainers[0].Layout));
            Assert.Equal(("960", "60", "960", "960", 1920d, 1080d), Of(back.Value.Page.WidgetContainers[1].Layout));
        }

        [Fact]
        public void StretchScalesEachAxisAndTextByTheSmallerOneWithinLimits()
        {
            var scene = ImportedScene();
            scene.Page.WidgetContainers.Add(Container(Px(1920, 1080, 0, 0, 20, 20), Text(10)));

            // Stretch works from the current screen, not the design: 1920x1080 to 960x1080 is 0.5
            // across and 1 down, so the 60 px bars stay.
            var result = SceneScaler.Scale(scene, 960, 1080, new SceneScaleOptions { Mode = SceneScaleMode.Stretch });

            var containers = result.Value.Page.WidgetContainers;
            // 192 x 0.5 = 96, 156 x 1 = 156, 384 x 0.5 = 192, 192 x 1 = 192; the font follows the
            // smaller factor, 48 x 0.5 = 24.
            Assert.Equal(("96", "156", "192", "192", 960d, 1080d), Of(containers[0].Layout));
            Assert.Equal(24, TextOf(containers[0]).Font.Size);
            // 20 px wide halves to 10 and is raised to the 16 px minimum; font 5 is raised to 8.
            Assert.Equal(("0", "0", "16", "20", 960d, 1080d), Of(containers[2].Layout));
            Assert.Equal(8, TextOf(containers[2]).Font.Size);

            var keepText = SceneScaler.Scale(scene, 960, 1080,
                new SceneScaleOptions { Mode = SceneScaleMode.Stretch, ScaleTypography = false });
            // With ScaleTypography off, the font keeps its 48.
            Assert.Equal(48, TextOf(keepText.Value.Page.WidgetContainers[0]).Font.Size);
        }

        [Fact]
        public void BadTargetsOrAnUnknownDesignSizeFail()
        {
            var scene = ImportedScene();

            Assert.Equal("INVALID_TARGET_SIZE", SceneScaler.Scale(scene, 0, 1080).ErrorCode);

            scene.PolotnoDesignWidth = null;
            scene.PolotnoDesignHeight = null;
            var unknown = SceneScaler.Scale(scene, 1080, 1920);
            Assert.Equal((false, "INVALID_CANVAS_SIZE"), (unknown.Success, unknown.ErrorCode));

            // The design size may come from the options instead.
            var given = SceneScaler.Scale(scene, 1080, 1920, new SceneScaleOptions { DesignWidth = 1000, DesignHeight = 500 });
            // Given 1000x500 in the options, the result matches the first fit test.
            Assert.Equal(("108", "744", "216", "108", 1080d, 1920d), Of(given.Value.Page.WidgetContainers[0].Layout));
        }
    }
}
