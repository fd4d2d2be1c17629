/*
 * Checks editor jobs through view models and JSON payload types only, with no native renderer
 * involved. The PPT and PDF panels page through an office widget and recompute its duration. The
 * colour text and real-time panels write edits into the widget metadata and call the registered
 * save callback each time. The JT panel copies one font size to two text parts. Renderer callback
 * payloads are read with both JSON helpers.
 */
using Brireria.Base.Utils.Helper;
using Brireria.Core.Program.Model.Data;
using Brireria.Core.Program.Models.Enums;
using Brireria.Core.Program.Models.JsonModel.ColorfulText;
using Brireria.Core.Program.Models.JsonModel.Office;
using Brireria.Core.Program.Models.JsonModel.WeatherMedia.RealTimeMedia;
using Brireria.UI.Program.qt;
using Brireria.UI.Program.ViewModel.RightProperty.EnvironmentalMonitoring;
using Brireria.UI.Program.ViewModel.RightProperty.Office;
using Brireria.UI.Program.ViewModel.RightProperty.Text;
using Xunit;

namespace Program.Tests.UIProgram.Editor
{
    /// <summary>
    /// Editor jobs whose path holds no WPF type: the document page panels and the renderer's
    /// callback payloads. Canvas, drag and drop, toolbar, borders, save thumbnail, publish and
    /// preview go through the native renderer and WPF views only.
    /// </summary>
    public class EditorJobTests
    {
        /// <summary>
        /// Builds an OfficeControl widget with one image path per page and 1000 ms per page, which
        /// sets the page count the panels work from.
        /// </summary>
        private static WidgetData DocumentWidget(int pages, SwitchingType type = SwitchingType.PAGE_SWITCH)
        {
            var office = new OfficeData
            {
                OfficeType = OfficeDataType.Ppt,
                Type = type,
                OnePageDuration = 1000,
                ImagePaths = Enumerable.Range(0, pages).Select(i => $"{i}.png").ToList(),
            };
            return new WidgetData { Type = MediaTypeEnum.OfficeControl.ToString(), Metadata = office };
        }

        [Fact]
        public void PptPanel_PagesThroughTheDocumentAndTimesItByPage()
        {
            var saves = 0;
            var vm = new PptPropertyControlViewModel();
            // The callback only counts calls, so the test can tell whether edits triggered a save.
            vm.ResisterSaveCallBack(() => saves++);
            var widget = DocumentWidget(3);

            vm.SelectWidget = widget;
            // On page 1 of 3, Previous is disabled and Next is enabled.
            Assert.Equal(("1/3", false, true), (vm.CurrentPageStr, vm.PrePageEnable, vm.NextPageEnable));

            vm.NextPageCommand.Execute(null);
            vm.NextPageCommand.Execute(null);
            // Two Next steps reach the last page, where Next becomes disabled.
            Assert.Equal(("3/3", true, false), (vm.CurrentPageStr, vm.PrePageEnable, vm.NextPageEnable));

            vm.OnePageDuration = 2000;
            // The duration becomes the per-page time times the page count: 2000 × 3 = 6000.
            Assert.Equal(6000, widget.Duration);
            Assert.Equal(2000, ((OfficeData)widget.Metadata).OnePageDuration);
            Assert.True(saves > 0);
        }

        [Fact]
        public void PdfPanel_ScrollKeepsTheDurationAndPageModeRecountsIt()
        {
            var vm = new PdfPropertyControlViewModel();
            var widget = DocumentWidget(4);
            // An arbitrary value that no page count produces, so it shows scroll mode leaves the
            // duration untouched.
            widget.Duration = 12345;
            vm.SelectWidget = widget;

            vm.IsCheckedPlayTypeScroll = true;
            Assert.Equal((SwitchingType.SCROLL, 12345L), (((OfficeData)widget.Metadata).Type, widget.Duration));

            vm.IsCheckedPlayTypeScroll = false;
            // Switching back to page mode recomputes the duration: 4 pages × 1000 ms = 4000.
            Assert.Equal((SwitchingType.PAGE_SWITCH, 4000L), (((OfficeData)widget.Metadata).Type, widget.Duration));
        }

        [Fact]
        public void ColourTextAndRealTimePanels_WriteTheirEditsIntoTheWidgetAndSave()
        {
            var saves = 0;
            var colourText = new ColorTextPropertyControlViewModel();
            colourText.ResisterSaveCallBack(() => saves++);
            var colourInfo = new ColorfulTextMediaInfo { ContentInfo = new ColorfulTextContent() };
            colourText.SelectWidget = new WidgetData { Type = MediaTypeEnum.COLORFUL_TEXT.ToString(), Metadata = colourInfo };
            colourText.FontSize = 48;
            colourText.IsAutoFontSize = true;
            // Each of the two property changes saves once, giving 2 saves.
            Assert.Equal((48, true, 2), (colourInfo.ContentInfo.TextProperty.Font.Size, colourInfo.IsAutoFontSize, saves));

            var realTime = new RealTimePropertyControlViewModel();
            realTime.ResisterSaveCallBack(() => saves++);
            var realTimeInfo = new RealTimeMediaInfo();
            realTime.SelectWidget = new WidgetData { Type = MediaTypeEnum.RT_MEDIA.ToString(), Metadata = realTimeInfo };
            realTime.FontSize = 24;
            realTime.TextColor = "#FF0000";
            // The counter is shared with the colour text panel, so two more edits bring it to 4.
            Assert.Equal((24, "#FF0000", 4), (realTimeInfo.TextInfo.Font.Size, realTimeInfo.TextInfo.TextColor, saves));
        }

        [Fact]
        public void JtRealTimePanel_GivesTheValueAndUnitTheFontSize()
        {
            var jt = new RealTimeJtPropertyControlViewModel();
            var info = new RealTimeMediaInfo();
            jt.SelectWidget = new WidgetData { Type = MediaTypeEnum.RT_MEDIA.ToString(), Metadata = info };
            // FontSize is set on its own first, and the command then copies it into both the value
            // and the unit text.
            jt.FontSize = 32;

            jt.JtFontSizeChangeCommand.Execute(null);

            Assert.Equal((32, 32), (info.ValueTextInfo.Font.Size, info.UnitTextInfo.Font.Size));
        }

        [Fact]
        public void RendererCallbacks_ReadRectDragAndDurationPayloads()
        {
            // The DataContract path: the xNum and widthNum values are read from x and width, and
            // 10.6 keeps its fraction.
            var rect = XBitConverter.DataContractJsonDeserialize<PreviewWidgetRect>(
                "{\"id\":\"w1\",\"x\":10.6,\"y\":20,\"width\":300,\"height\":200,\"isDrag\":true}");
            Assert.Equal(("w1", 10.6, 300d, true), (rect.id, rect.xNum, rect.widthNum, rect.isDrag));

            // The released rectangle arrives as a nested object of the drag payload.
            var drag = iJsonConvert.DeserializeObject<DragInfoChangedResult>(
                "{\"id\":\"c1\",\"released\":{\"x\":1,\"y\":2,\"width\":640,\"height\":360}}");
            Assert.Equal(("c1", 640, 360), (drag.Id, drag.Released.Width, drag.Released.Height));

            var duration = iJsonConvert.DeserializeObject<DurationCallbackData>("{\"id\":\"w2\",\"type\":\"VIDEO\",\"duration\":15000}");
            Assert.Equal(("w2", "VIDEO", 15000L), (duration.Id, duration.Type, duration.Duration));

            // The same AddWidgetResult shape as in AddWidgetResultTests, and Single requires
            // exactly one widget in the list.
            var added = iJsonConvert.DeserializeObject<AddWidgetResult>(
                "{\"layout\":{\"x\":0,\"y\":0,\"width\":960,\"height\":540},\"zOrder\":3,\"parentUuid\":\"p\",\"widgets\":[{\"type\":\"PICTURE\",\"uuid\":\"u\"}]}");
            Assert.Equal((960, 3, "u"), (added.Layout.Width, added.ZOrder, added.WidgetList.Single().Uuid));
        }
    }
}
