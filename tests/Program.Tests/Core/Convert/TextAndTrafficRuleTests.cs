/*
 * Checks text rules on the way out and the JT traffic text. The font test registers a font with
 * the shared CustomFontManager under a unique name. It then expects only that font to join the
 * upload list. The traffic test builds a sign with an empty page and a page of three weather
 * windows. It checks item numbering, pixel placement and wind normalization. It then adds a
 * picture page, which makes the whole JT conversion return null.
 */
using Brireria.Core.Program.Convert;
using Brireria.Core.Program.Helper;
using Brireria.Core.Program.Model.Data;
using Brireria.Core.Program.Models;
using Brireria.Core.Program.Models.Enums;
using Brireria.Core.Program.Models.JsonModel;
using Brireria.Core.Program.Models.JsonModel.RichText;
using Brireria.Core.Program.Models.JsonModel.WeatherMedia;
using Newtonsoft.Json.Linq;
using Xunit;
using static Program.Tests.Core.Convert.ProgramSamples;

namespace Program.Tests.Core.Convert
{
    /// <summary>Rules for text on the way out: fonts that travel with it, and the JT traffic lines.</summary>
    [Collection(Program.Tests.Core.Watermark.AiWatermarkSwitchCollection.Name)]
    public class TextAndTrafficRuleTests : IDisposable
    {
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "textrule-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            try { Directory.Delete(_dir, true); } catch (IOException) { }
        }

        [Fact]
        public void FontsOfTextThatThePcKnowsAreUploadedWithTheProgram()
        {
            // A Guid in the name keeps this registration apart from any other in the shared font
            // manager.
            var brand = "Brand " + Guid.NewGuid().ToString("N");
            var fontFile = MediaFile(_dir, "brand.ttf", "font");
            CustomFontManager.Instance.AddFont(brand, fontFile);
            var info = new RichTextInfo("Welcome", 40);
            info.Content.TextAttributes[0].TextInfo.Font.Family.Add(brand);
            // A second text attribute uses a font no one registered, so it has no file and yields
            // no upload.
            info.Content.TextAttributes.Add(new TextAttribute { Key = 1 });
            info.Content.TextAttributes[1].TextInfo.Font.Family.Add("Font Nobody Has " + Guid.NewGuid().ToString("N"));
            info.Content.DisplayStyle.Type = SwitchingType.STATIC;
            var text = new WidgetData { Type = MediaTypeEnum.ARCH_TEXT.ToString(), Duration = 5000, Layout = Layout("0%", "0%", "100%", "100%"), Metadata = info };
            var media = new List<DesUnit>();

            ConvertProtocolFactory.CreateProtocolConvert(ProtocolType.Normal)
                .ToJson(PlayList("pl-font", "Fonts", Scene("p1", 5000, Container(Layout("0", "0", "1920", "1080"), text))), Screen(), ref media);

            // Only the font with a file goes: named by its file, without md5.
            var font = Assert.Single(media);
            // The font is listed by family name, with its file name and local path as Url, and an
            // empty Md5.
            Assert.Equal((MediaTypeEnum.FONT.ToString(), brand, "brand.ttf", fontFile, ""), (font.Type, font.Name, font.FileName, font.Url, font.Md5));
        }

        /// <summary>
        /// Each window holds one weather widget; set varies the wind fields, and zOrder becomes the
        /// number in the line key.
        /// </summary>
        private static WidgetContainerData Weather(int zOrder, string x, string y, string w, string h, Action<WeatherMediaInfo> set)
        {
            var info = new WeatherMediaInfo { CityNewCode = "101020100", Regular = "%temp" };
            info.TextInfo.Font.Family.Add("Sans");
            set(info);
            var window = Container(Layout(x, y, w, h), new WidgetData { Type = MediaTypeEnum.SIMPLE_WEATHER.ToString(), Duration = 6000, Metadata = info });
            window.ZOrder = zOrder;
            return window;
        }

        [Fact]
        public void TrafficItemsNumberEveryPageAndWindowsArePlacedInPixelsOfTheSign()
        {
            // A page with no containers at all.
            var empty = Scene("empty", 5000);
            var weather = Scene("weather", 12000,
                // Wind shown as scale by the display item, whatever the stored type says.
                Weather(1, "10", "20", "100", "30", i =>
                {
                    i.WindType = "wind_spd";
                    // UnitIndex 0 selects "sc" from the unit list; the expected output is wind_sc
                    // with unit m, although WindType says wind_spd.
                    i.DisItems = new List<EnvironmentDataItem> { new() { Key = EnvironmentMediaDataHelper.KeyWindSpeedAndScale, UnitList = new List<string> { "sc", "m", "i" }, UnitIndex = 0 } };
                }),
                // Without a display item the stored type is normalized.
                Weather(2, "50%", "50%", "50%", "50%", i => { i.WindType = " WIND_SPD "; i.WindSpeedUnit = " KM/H "; }),
                Weather(3, "0", "0", "10", "10", i => { i.WindType = "gusts"; i.WindSpeedUnit = "km/h"; }));
            // The sign is 320x160, and the screen below has the same size.
            var program = new JtPlayListData { Uuid = "jt-2", Name = "Sign", Width = 320, Height = 160, ProgramType = ProgramType.JtProgram };
            program.SceneItems.Add(empty);
            program.SceneItems.Add(weather);
            var media = new List<DesUnit>();

            var text = ConvertProtocolFactory.CreateProtocolConvert(ProtocolType.JT).ToJson(program, Screen(320, 160), ref media).Playlists[0].Protocol;

            // The empty page has no traffic item, yet it is counted and keeps its number.
            var lines = text.Split("\r\n", StringSplitOptions.RemoveEmptyEntries);
            // items=2 counts the empty page too, and only the weather page writes a section,
            // [item2]; 12000 ms becomes 120.
            Assert.Equal(new[] { "[all]", "items=2", "[item2]", "param=120,1,1,1,0,5,1" }, lines.Take(4));
            Assert.Equal(new[] { "weather1", "weather2", "weather3" }, lines.Skip(4).Take(3).Select(l => l.Split('=')[0]));
            var items = lines.Skip(4).Take(3).Select(l => JObject.Parse(l.Substring(l.IndexOf('=') + 1))).ToList();
            // Pixel values pass through unchanged; 50% resolves against 320x160 to x 160, y 80,
            // width 160 and height 80.
            Assert.Equal(new[] { (10, 20, 100, 30), (160, 80, 160, 80), (0, 0, 10, 10) },
                items.Select(j => ((int)j["x"], (int)j["y"], (int)j["width"], (int)j["height"])));
            // " WIND_SPD " and " KM/H " are trimmed and lower-cased, giving wind_spd and i;
            // "gusts" with km/h comes out as wind_sc and m.
            Assert.Equal(new[] { ("wind_sc", "m"), ("wind_spd", "i"), ("wind_sc", "m") },
                items.Select(j => ((string)j["metaDataWeather"]["windType"], (string)j["metaDataWeather"]["windSpeedUnit"])));
            Assert.Equal("info=320,160", lines[^1]);

            // A widget kind without a traffic translation fails the conversion instead of being left out.
            program.SceneItems.Add(Scene("pictures", 5000, Container(Layout("0", "0", "100%", "100%"), Picture(MediaFile(_dir, "p.png", "p"), "11111111111111111111111111111111.png"))));
            // The result is null, not a planlist that leaves out the picture page.
            Assert.Null(ConvertProtocolFactory.CreateProtocolConvert(ProtocolType.JT).ToJson(program, Screen(320, 160), ref media));
        }
    }
}
