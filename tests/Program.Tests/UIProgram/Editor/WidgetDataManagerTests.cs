/*
 * Tests how WidgetDataManager turns dropped library media into widget data, chooses a default
 * window size per media type, and rescales text metadata when a window's layout height changes. It
 * also checks the color-text property panel doing the same through its view model. Every test goes
 * through the manager's single Instance, so data created by one call is handed out by uuid through
 * the same object. FromLibrary fills fixed path and hash fields so the tests can see which of them
 * reach DataSource, OriginalDataSource and office metadata.
 */
using Brireria.Base.Utils.Models.Enum;
using Brireria.Core.Program.Model.Data;
using Brireria.Core.Program.Models.Enums;
using Brireria.Core.Program.Models.JsonModel;
using Brireria.Core.Program.Models.JsonModel.ColorfulText;
using Brireria.Core.Program.Models.JsonModel.Office;
using Brireria.Core.Program.Models.JsonModel.RichText;
using Brireria.Core.Program.Models.JsonModel.WeatherMedia.RealTimeMedia;
using Brireria.UI.Program.Helper;
using Brireria.UI.Program.Models;
using Brireria.UI.Program.ViewModel.RightProperty.Text;
using Xunit;

namespace Program.Tests.UIProgram.Editor
{
    /// <summary>
    /// Media dragged from the library onto the canvas: the widget data it becomes, its default size,
    /// and how the data follows the window it is dropped into.
    /// </summary>
    public class WidgetDataManagerTests
    {
        /// <summary>
        /// Wraps a media store item in a Media-tab drag item, the shape a canvas drop produces, and
        /// passes it to CreateWidgetData. The duration defaults to zero.
        /// </summary>
        private static WidgetData FromLibrary(MediaStoreType type, string file, long duration = 0)
        {
            var media = new WidgetMediaStore(MediaTypeEnum.None, file)
            {
                FileName = file, FilePath = "/media/" + file, Md5 = "0123abcd", FileExtendType = type, DurationTimeNum = duration,
            };
            return WidgetDataManager.Instance.CreateWidgetData(new DragWidgetItem<WidgetMediaStore>(WidgetTabType.Media, media));
        }

        [Fact]
        public void LibraryMediaBecomesWidgetDataFetchedOnceByItsUuid()
        {
            var picture = FromLibrary(MediaStoreType.PICTURE, "a.png");
            // DataSource is the Md5 plus the file's extension ("0123abcd" + ".png"), and
            // OriginalDataSource keeps FilePath. The picture comes out with a duration of 10000
            // although 0 was passed in.
            Assert.Equal(("PICTURE", "0123abcd.png", "/media/a.png", 10000L), (picture.Type, picture.DataSource, picture.OriginalDataSource, picture.Duration));
            // the renderer reports the uuid back after the drop; the data is handed out once
            Assert.Same(picture, WidgetDataManager.Instance.GetWidgetData(picture.Uuid.ToString()));
            // A second fetch by the same uuid gives null, so GetWidgetData removes the entry it
            // hands out.
            Assert.Null(WidgetDataManager.Instance.GetWidgetData(picture.Uuid.ToString()));

            // A video keeps the duration it was given, here 42000.
            Assert.Equal(42000L, FromLibrary(MediaStoreType.VIDEO, "b.mp4", 42000).Duration);
            var sheet = FromLibrary(MediaStoreType.EXCEL, "c.xlsx").GetMetadata<OfficeData>();
            // An Excel file becomes OfficeData set to page switching, with its original path kept
            // in OfficeOrgPath.
            Assert.Equal((OfficeDataType.Excel, SwitchingType.PAGE_SWITCH, "/media/c.xlsx"), (sheet.OfficeType, sheet.Type, sheet.OfficeOrgPath));
            // A store type of NONE produces no widget data at all.
            Assert.Null(FromLibrary(MediaStoreType.NONE, "d.bin"));
        }

        [Fact]
        public void DefaultSizeIsHalfTheProgramAndOneTextLineForSingleLineText()
        {
            var manager = WidgetDataManager.Instance;
            // The default is half of each program dimension: 1920x1080 gives 960x540. Single-line
            // text keeps half the width but gets a height of 28. Single-line colorful text on a
            // 64x32 program gets 32x16.
            Assert.Equal((960, 540), manager.GetWidgetWidthAndHeight(MediaTypeEnum.ARCH_TEXT, 1920, 1080));
            Assert.Equal((960, 28), manager.GetWidgetWidthAndHeight(MediaTypeEnum.SingleLineText, 1920, 1080));
            Assert.Equal((32, 16), manager.GetWidgetWidthAndHeight(MediaTypeEnum.SingleLineColorfulText, 64, 32));
        }

        [Fact]
        public void SingleLineAutoSizedTextFollowsTheWindowHeight()
        {
            // Builds rich text at font size 20, varying only whether it is single-line and whether
            // its font size is automatic.
            WidgetData Text(bool singleLine, bool auto) => new()
            {
                Type = MediaTypeEnum.ARCH_TEXT.ToString(), singleLine = singleLine,
                Metadata = new RichTextInfo("Hi", 20) { IsAutoFontSize = auto },
            };
            int Size(WidgetData w) => w.GetMetadata<RichTextInfo>().Content.TextAttributes[0].TextInfo.Font.Size;
            var layout = new Layout { height = "100" };

            var single = Text(true, true);
            WidgetDataManager.Instance.UpdateMetaData(single, layout);
            Assert.Equal(72, Size(single));
            WidgetDataManager.Instance.UpdateMetaData(single, new Layout { height = "1000" });
            // A height of 100 gives 72. A height of 1000 gives 512 rather than 720, and a height
            // of 5 gives 8 rather than 3.6, so at these heights the size stops at 512 and 8.
            Assert.Equal(512, Size(single));
            WidgetDataManager.Instance.UpdateMetaData(single, new Layout { height = "5" });
            Assert.Equal(8, Size(single));

            var fixedSize = Text(true, false);
            var multiLine = Text(false, true);
            WidgetDataManager.Instance.UpdateMetaData(fixedSize, layout);
            WidgetDataManager.Instance.UpdateMetaData(multiLine, layout);
            // Both widgets keep size 20, because the font only follows the height when text is
            // both single-line and auto-sized.
            Assert.Equal((20, 20), (Size(fixedSize), Size(multiLine)));

            var colorful = new WidgetData
            {
                Type = MediaTypeEnum.COLORFUL_TEXT.ToString(), singleLine = true,
                Metadata = new ColorfulTextMediaInfo { IsAutoFontSize = true, ContentInfo = new ColorfulTextContent() },
            };
            WidgetDataManager.Instance.UpdateMetaData(colorful, layout);
            // Colorful single-line text follows the same rule, giving 72 at a height of 100.
            Assert.Equal(72, colorful.GetMetadata<ColorfulTextMediaInfo>().ContentInfo.TextProperty.Font.Size);

            var realTime = new WidgetData { Type = MediaTypeEnum.RT_MEDIA.ToString(), Metadata = new RealTimeMediaInfo { TextInfo = { Font = { Size = 40 } } } };
            WidgetDataManager.Instance.UpdateMetaData(realTime, new Layout { height = "30" });
            // Size-40 real-time text in a window 30 high is marked not visible.
            Assert.False(realTime.GetMetadata<RealTimeMediaInfo>().RTVisible);
        }

        [Fact]
        public void ColorTextPanelResizesAutoSizedTextWithItsWindowAndSaves()
        {
            var saves = 0;
            var vm = new ColorTextPropertyControlViewModel();
            vm.ResisterSaveCallBack(() => saves++);
            var info = new ColorfulTextMediaInfo { IsAutoFontSize = true, ContentInfo = new ColorfulTextContent() };
            vm.SelectWidget = new WidgetData { Type = MediaTypeEnum.COLORFUL_TEXT.ToString(), Metadata = info };

            vm.OnContainerLayoutHeightPropertyChanged(50);
            // At a height of 50 the auto-sized font becomes 36, and the registered save callback
            // runs once.
            Assert.Equal((36, 1), (info.ContentInfo.TextProperty.Font.Size, saves));

            info.IsAutoFontSize = false;
            vm.OnContainerLayoutHeightPropertyChanged(200);
            // With auto size off, a new height of 200 leaves both the font and the save count
            // unchanged.
            Assert.Equal((36, 1), (info.ContentInfo.TextProperty.Font.Size, saves));
        }
    }
}
