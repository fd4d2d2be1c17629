using BLL.Program;
using Brireria.Core.Program.Helper;
using Brireria.Core.Program.JtProgram;
using Brireria.Core.Program.Model.Data;
using Brireria.Core.Program.Models.Enums;
using Brireria.Core.Program.Models.JsonModel;
using Brireria.Core.Program.Models.JsonModel.AnalogClockMedia;
using Brireria.Core.Program.Models.JsonModel.CountdownMedia;
using Brireria.Core.Program.Models.JsonModel.DigitalClockMedia;
using Brireria.Core.Program.Models.JsonModel.HtmlMedia;
using Brireria.Core.Program.Models.JsonModel.RSS;
using Brireria.Core.Program.Models.JsonModel.TimerMedia;
using Brireria.Core.Program.Models.JsonModel.WeatherMedia;
using Brireria.Core.Program.Models.JsonModel.WeatherMedia.RealTimeMedia;
using Brireria.UI.Program.Helper;
using Brireria.UI.Program.Models;
using Brireria.UI.Program.ViewModel.BottomTab;
using Program.Tests.DB;
using Xunit;
using static Program.Tests.Core.Convert.ProgramSamples;

namespace Program.Tests.UIProgram.Editor
{
    /// <summary>
    /// The editor's widget tab: each widget it lists, added to a page as the editor's add does it
    /// (the widget data made and fetched by its uuid, sized for the program, put in a new window),
    /// saved with the program in a temp app-data folder.
    /// </summary>
    [Collection(LocalDbCollection.Name)]
    public class WidgetTabTests : IDisposable
    {
        private readonly TempAppData _appData = new();

        public WidgetTabTests()
        {
            TempAppData.NewDbAtVersion11(_appData);
        }

        public void Dispose() => _appData.Dispose();

        /// <summary>Each widget the tab lists for the program, added to its first page; the program saved and read back.</summary>
        private static PlayListData AddTheTabsWidgetsAndSave(ProgramType programType)
        {
            var program = PlayList("p-w", "Show", Scene("Page1", 10000));
            program.ProgramType = programType;
            Assert.True(PlayListService.Instance.AddPlayList(program));
            var manager = WidgetDataManager.Instance;
            foreach (var type in WidgetListControlViewModel.KindsOf(programType))
            {
                var item = new DragWidgetItem<DragItemData>(WidgetTabType.Widget, new DragItemData(type, type.ToString()));
                var (width, height) = manager.GetWidgetWidthAndHeight(type, (int)program.Width, (int)program.Height);
                var created = manager.CreateWidgetData(item, (int)Math.Min(program.Width, program.Height), programType, height);
                var widget = manager.GetWidgetData(created.Uuid.ToString());
                var layout = Layout("0", "0", $"{width}", $"{height}");
                widget.Layout = layout;
                manager.UpdateMetaData(widget, layout);
                program.SceneItems[0].Page.WidgetContainers.Add(Container(layout, widget));
            }
            Assert.True(PlayListService.Instance.UpdatePlayList(program));
            return PlayListService.Instance.GetPlayListDataByUuid("p-w");
        }

        [Fact]
        public void EachWidgetOfTheTabIsAddedToAPageAndSavedWithItsMetadata()
        {
            var widgets = AddTheTabsWidgetsAndSave(ProgramType.Common).SceneItems[0].Page.WidgetContainers
                .Select(c => Assert.Single(c.Contents.Widgets)).ToDictionary(w => w.Type);

            Assert.Equal(new[] { "ANALOG_CLOCK", "DIGITAL_CLOCK", "SIMPLE_WEATHER", "RT_MEDIA", "HTML", "SIMPLE_RSS", "HDMI", "STREAM_MEDIA", "COUNT_DOWNER", "COUNT_TIMER" }, widgets.Keys);
            Assert.All(widgets.Values, w => Assert.Equal(("960", "540", 10000L), (w.Layout.width, w.Layout.height, w.Duration)));
            // every text a widget shows starts in the program's default font
            var font = (CustomFontManager.DefaultFontName, 20);
            CustomFont Font(string type, Func<WidgetData, CustomFont> read) => read(widgets[type]);
            Assert.All(new[]
            {
                Font("ANALOG_CLOCK", w => w.GetMetadata<AnalogClock>().Text.TextAttributes.Font),
                Font("ANALOG_CLOCK", w => w.GetMetadata<AnalogClock>().Date.TextAttributes.Font),
                Font("DIGITAL_CLOCK", w => w.GetMetadata<DigitalClock>().TextAttributes.Font),
                Font("SIMPLE_WEATHER", w => w.GetMetadata<WeatherMediaInfo>().TextInfo.Font),
                Font("RT_MEDIA", w => w.GetMetadata<RealTimeMediaInfo>().TextInfo.Font),
                Font("SIMPLE_RSS", w => w.GetMetadata<RssMediaInfo>().TextAttributes.Body.Font),
                Font("COUNT_DOWNER", w => w.GetMetadata<Countdown>().TextAttributes.Font),
                Font("COUNT_TIMER", w => w.GetMetadata<TimerMedia>().TextInfo.Font),
            }, f => Assert.Equal(font, (f.Family.Single(), f.Size)));
            // what the panels read: the web page's address, the feed's page and scroll settings
            Assert.Equal(("", 0L), (widgets["HTML"].DataSource, widgets["HTML"].GetMetadata<HtmlMediaInfo>().RefreshPeriod));
            var rss = widgets["SIMPLE_RSS"].GetMetadata<RssMediaInfo>().DisplayStyle;
            Assert.NotNull(rss.PageSwitchAttributes.InAnimation);
            Assert.NotNull(rss.ScrollAttributes.Effect);
            // the real-time window is tall enough for its text; HDMI input carries no metadata
            Assert.True(widgets["RT_MEDIA"].GetMetadata<RealTimeMediaInfo>().RTVisible);
            Assert.Null(widgets["HDMI"].Metadata);
            Assert.NotNull(widgets["STREAM_MEDIA"].GetMetadata<SteamMediaData>());
        }

        [Fact]
        public void AJtProgramsTabOffersWhatJtHandlesAndItsNewWeatherBecomesAProtocolLine()
        {
            var program = AddTheTabsWidgetsAndSave(ProgramType.JtProgram);
            var containers = program.SceneItems[0].Page.WidgetContainers;
            Assert.Equal(new[] { "ANALOG_CLOCK", "SIMPLE_WEATHER", "RT_MEDIA", "HTML" }, containers.Select(c => c.Contents.Widgets[0].Type));

            // the JT protocol the editor makes on each save: the new weather widget converts alone
            foreach (var other in containers.Where(c => c.Contents.Widgets[0].Type != "SIMPLE_WEATHER").ToList())
            {
                containers.Remove(other);
            }
            var jt = new JtProgram((int)program.Width, (int)program.Height);
            Assert.Equal(JtTranslatorCode.Success, jt.ToTrafficModel(program));
            Assert.Contains($"\"family\":[\"{CustomFontManager.DefaultFontName}\"]", jt.ToTrafficProtocol());
        }
    }
}
