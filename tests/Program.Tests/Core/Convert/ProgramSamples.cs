/*
 * Builders for the test inputs: a device, layouts, picture widgets, containers, play windows,
 * scenes, playlists and media files. Scenes default to one window from 1970-01-01 to 4012-01-01
 * that is not marked as dated, with rule TIMES and a repeat count of 1. Playlists are 1920x1080,
 * the same as Screen's default, so point-to-point drawing and unfolded output apply unless a test
 * changes the device. Picture reads the file's size from disk, so MediaFile or Png must run before
 * it.
 */
using brireria.Core.Device.Model.Device;
using Brireria.Core.Program.Model.Data;
using Brireria.Core.Program.Models.JsonModel;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace Program.Tests.Core.Convert
{
    /// <summary>Programs as the editor saves them: every scene carries its play window.</summary>
    internal static class ProgramSamples
    {
        /// <summary>
        /// MaxWidth 4096 lies above the 1920 playlist width, so programs are not folded unless a
        /// test lowers it.
        /// </summary>
        public static DeviceModel Screen(int width = 1920, int height = 1080) =>
            new DeviceModel { Sn = "SN-TEST", ScreenWidth = width, ScreenHeight = height, MaxWidth = 4096 };

        public static Layout Layout(string x, string y, string w, string h)
        {
            var layout = new Layout();
            layout.Setxyzwh(x, y, w, h);
            return layout;
        }

        /// <summary>A picture file of the given size at the path; the path.</summary>
        public static string Png(string path, int width, int height)
        {
            // A solid-colour image of the requested size, disposed once it is saved.
            using var image = new Image<Rgba32>(width, height, new Rgba32(200, 10, 10));
            image.SaveAsPng(path);
            return path;
        }

        /// <summary>
        /// FileInfo.Length throws if the file is missing; by default the picture fills its
        /// container.
        /// </summary>
        public static WidgetData Picture(string file, string dataSource, long duration = 5000) => new WidgetData
        {
            Type = "PICTURE",
            Name = Path.GetFileName(file),
            Duration = duration,
            OriginalDataSource = file,
            DataSource = dataSource,
            FileSize = new FileInfo(file).Length,
            Layout = Layout("0%", "0%", "100%", "100%")
        };

        public static WidgetContainerData Container(Layout layout, params WidgetData[] widgets)
        {
            // Every container gets a fresh Guid, so containers built from the same arguments stay
            // distinct.
            var container = new WidgetContainerData { Uuid = Guid.NewGuid(), Name = "window", Layout = layout };
            foreach (var widget in widgets)
            {
                container.Contents.Widgets.Add(widget);
            }
            return container;
        }

        /// <summary>
        /// The cron covers all seven weekdays at midnight; notForever sets the flag that the
        /// window-correction rules read.
        /// </summary>
        public static Constraints Window(string start, string end, bool notForever) => new Constraints
        {
            StartTime = start,
            EndTime = end,
            Cron = new List<string> { "0 0 0 ? * 1,2,3,4,5,6,7" },
            isNotForever = notForever
        };

        public static SceneData Scene(string name, long duration, params WidgetContainerData[] containers)
        {
            // Each scene and its page get fresh Guids, and the scene's name is reused as the
            // page's name.
            var scene = new SceneData
            {
                Uuid = Guid.NewGuid(),
                Name = name,
                Rules = "TIMES",
                RepeatCount = 1,
                Duration = duration,
                Page = new PageData { Uuid = Guid.NewGuid(), Name = name },
                Constraints = new List<Constraints> { Window("1970-01-01T00:00:00Z+08:00", "4012-01-01T23:59:59Z+08:00", false) }
            };
            foreach (var container in containers)
            {
                scene.Page.WidgetContainers.Add(container);
            }
            return scene;
        }

        public static PlayListData PlayList(string uuid, string name, params SceneData[] scenes)
        {
            var playList = new PlayListData { Uuid = uuid, Name = name, Width = 1920, Height = 1080 };
            foreach (var scene in scenes)
            {
                playList.SceneItems.Add(scene);
            }
            return playList;
        }

        public static string MediaFile(string folder, string name, string content)
        {
            // The folder is created if missing, and a file with the same name is overwritten.
            Directory.CreateDirectory(folder);
            var path = Path.Combine(folder, name);
            File.WriteAllText(path, content);
            return path;
        }
    }
}
