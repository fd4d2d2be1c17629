using Brireria.Base.Utils.Helper;
using Brireria.Core.Program.Convert;
using Brireria.Core.Program.Model.Data;
using Brireria.Core.Program.Models;
using Brireria.Core.Program.Models.Enums;
using Brireria.Core.Program.Models.JsonModel;
using Brireria.Core.Program.Models.JsonModel.WeatherMedia;
using Newtonsoft.Json.Linq;
using Xunit;
using static Program.Tests.Core.Convert.ProgramSamples;

namespace Program.Tests.Core.Convert
{
    /// <summary>
    /// Jobs: a playlist or a schedule becomes the planlist file set a device plays (normal
    /// protocol), and a JT program becomes its traffic play list.
    /// </summary>
    public class ConvertJobTests : IDisposable
    {
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "convert-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            try { Directory.Delete(_dir, true); } catch (IOException) { }
        }

        [Fact]
        public void PlaylistIsExportedAsPlanlistFilesThatImportReadsBack()
        {
            var picture = MediaFile(_dir, "sunset.png", "png-bytes");
            var playList = PlayList("pl-1", "Shop", Scene("page1", 5000,
                Container(Layout("0", "0", "960", "540"), Picture(picture, "0123456789abcdef0123456789abcdef.png"))));
            var media = new List<DesUnit>();

            var planlist = ConvertProtocolFactory.CreateProtocolConvert(ProtocolType.Normal)
                .ToJson(playList, Screen(), ref media);
            var exportDir = Path.Combine(_dir, "export");
            var planlistPath = new ConvertToJsonFile().ExportConvertProtocolToFile(planlist, exportDir);

            // Every protocol unit is a file whose md5 is that of its text.
            var units = planlist.PlayRelations.Concat(planlist.PlaySolutions).Concat(planlist.Playlists).Concat(planlist.ScheduleConstraints).ToList();
            Assert.Equal(new[] { "playSolutionRelation.json", "play_solution.json", "playlist0.json", "schedule_constraint.json" }, units.Select(u => u.FileName));
            foreach (var unit in units)
            {
                var text = File.ReadAllText(Path.Combine(exportDir, unit.FileName));
                Assert.Equal(unit.Protocol, text);
                Assert.Equal(FileManager.GetMD5WithString(text), unit.Md5);
            }

            // The playlist file speaks the device's camelCase keys; the relation points at it.
            var playlistJson = JObject.Parse(planlist.Playlists[0].Protocol);
            Assert.Equal("Shop", (string)playlistJson["name"]);
            var widget = playlistJson["sceneItems"][0]["page"]["widgetContainers"][0]["contents"]["widgets"][0];
            Assert.Equal(("PICTURE", "0123456789abcdef0123456789abcdef.png"), ((string)widget["type"], (string)widget["dataSource"]));
            Assert.Equal("playlist0.json", (string)JObject.Parse(planlist.PlayRelations[0].Protocol)
                .SelectToken("relations[0].scheduleConstraints[0].playlistRelations[0].playlistSource"));

            // The picture is listed for upload under its md5 name, both in the media list and in
            // planlist.json, which leaves the unit texts out.
            var resource = Assert.Single(planlist.Resources);
            Assert.Equal(("0123456789abcdef0123456789abcdef.png", "0123456789abcdef0123456789abcdef", picture), (resource.FileName, resource.Md5, resource.Url));
            Assert.Same(resource, Assert.Single(media));
            var planlistText = File.ReadAllText(planlistPath);
            Assert.DoesNotContain("\"protocol\"", planlistText);
            var readBack = FileManager.ObjectFromFile<Planlist>(planlistPath);
            Assert.Equal(picture, Assert.Single(readBack.Resources).Url);
            Assert.Equal("playlist0.json", Assert.Single(readBack.Playlists).FileName);
        }

        [Fact]
        public void ScheduleBecomesOnePlanlistWithAPlaylistFilePerProgramAndTheirWindows()
        {
            var morning = PlayList("pl-morning", "Morning", Scene("m1", 3000,
                Container(Layout("0", "0", "1920", "1080"), Picture(MediaFile(_dir, "a.png", "a"), "aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa.png"))));
            var evening = PlayList("pl-evening", "Evening", Scene("e1", 4000,
                Container(Layout("0", "0", "1920", "1080"), Picture(MediaFile(_dir, "b.png", "b"), "bbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbb.png"))));
            var schedule = new ScheduleData { Id = 7, Uuid = "sch-1", Name = "Week" };
            schedule.RelationList.Add(new Schedule2Playlist
            {
                ScheduleUuid = "sch-1", PlaylistUuid = "pl-morning", ConstraintName = "am", ConstraintPriority = 1,
                ConstraintStartTime = "2025-01-01T06:00:00Z+08:00", ConstraintEndTime = "2025-12-31T12:00:00Z+08:00",
                ConstraintCron = "0 0 6 ? * 1,2,3,4,5"
            });
            schedule.RelationList.Add(new Schedule2Playlist
            {
                ScheduleUuid = "sch-1", PlaylistUuid = "pl-evening", ConstraintName = "pm", ConstraintPriority = 5,
                ConstraintStartTime = "2025-01-01T18:00:00Z+08:00", ConstraintEndTime = "2025-12-31T23:00:00Z+08:00",
                ConstraintCron = "0 0 18 ? * 1,2,3,4,5", ConstraintIsCheckAllDay = true
            });
            var media = new List<DesUnit>();

            var planlist = ConvertProtocolFactory.CreateProtocolConvert(ProtocolType.Normal)
                .ToJson(schedule, Screen(), new List<PlayListData> { morning, evening }, ref media);

            Assert.Equal("Week", planlist.Name);
            Assert.Equal(new[] { "playlist0.json", "playlist1.json" }, planlist.Playlists.Select(p => p.FileName));
            Assert.Equal(new[] { "Morning", "Evening" }, planlist.Playlists.Select(p => (string)JObject.Parse(p.Protocol)["name"]));
            Assert.Equal(2, media.Count);

            // Windows are numbered by priority, highest first; when played, the number is the
            // priority. Each relation points its playlist at its window.
            var constraints = JObject.Parse(Assert.Single(planlist.ScheduleConstraints).Protocol)["constraints"];
            Assert.Equal(new[] { ("pm", 1, "0 0 18 ? * 1,2,3,4,5", true), ("am", 2, "0 0 6 ? * 1,2,3,4,5", false) },
                constraints.Select(c => ((string)c["name"], (int)c["priority"], (string)c["cron"][0], c["isAllDay"] != null)));
            var relations = JObject.Parse(planlist.PlayRelations[0].Protocol)["relations"];
            Assert.Equal(new[] { (2, "playlist0.json"), (1, "playlist1.json") },
                relations.Select(r => ((int)r["scheduleConstraints"][0]["constraintId"], (string)r["scheduleConstraints"][0]["playlistRelations"][0]["playlistSource"])));
        }

        [Fact]
        public void JtProgramBecomesOneTrafficPlayList()
        {
            var weather = new WidgetData { Type = MediaTypeEnum.SIMPLE_WEATHER.ToString(), Duration = 8000 };
            var info = new WeatherMediaInfo { CityNewCode = "101010100", Regular = "%city\n%temp", WindType = "wind_spd", WindSpeedUnit = "km/h" };
            info.TextInfo.Font.Family.Add("Sans");
            info.TextInfo.Font.Size = 24;
            info.TextInfo.TextColor = "#FFFF0000";
            weather.Metadata = info;
            var window = Container(Layout("50%", "0%", "50%", "25%"), weather);
            window.ZOrder = 2;
            var program = new JtPlayListData { Uuid = "jt-1", Name = "Road", Width = 192, Height = 64, ProgramType = ProgramType.JtProgram, JTProgramId = 3 };
            program.SceneItems.Add(Scene("p1", 8000, window));
            var media = new List<DesUnit>();

            var planlist = ConvertProtocolFactory.CreateProtocolConvert(ProtocolType.JT).ToJson(program, Screen(192, 64), ref media);

            var lines = Assert.Single(planlist.Playlists).Protocol.Split("\r\n", StringSplitOptions.RemoveEmptyEntries);
            Assert.Equal(new[] { "[all]", "items=1", "[item1]", "param=80,1,1,1,0,5,1" }, lines.Take(4));
            Assert.Equal("info=192,64", lines[^1]);
            Assert.StartsWith("weather2=", lines[4]);
            var json = JObject.Parse(lines[4].Substring("weather2=".Length));
            Assert.Equal((80, 96, 0, 96, 16), ((int)json["duration"], (int)json["x"], (int)json["y"], (int)json["width"], (int)json["height"]));
            var metadata = json["metaDataWeather"];
            Assert.Equal(("101010100", "%city\n%temp", "wind_spd", "i"), ((string)metadata["cityNewCode"], (string)metadata["regular"], (string)metadata["windType"], (string)metadata["windSpeedUnit"]));
            Assert.Equal("Sans", (string)metadata["textAttributes"]["font"]["family"][0]);
            Assert.Empty(media);
        }
    }
}
