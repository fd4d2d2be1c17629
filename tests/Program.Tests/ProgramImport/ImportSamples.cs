/*
 * Builders for the import tests. Each returns a new object shaped the way GetMediaFiles receives
 * it, and Playlist, Scene and Container nest their arguments in the order given.
 */
using Brireria.Core.Program.Model.Data;
using Brireria.Core.Program.Models.JsonModel;

namespace Program.Tests.ProgramImport
{
    /// <summary>Programs as a device or an exported package hands them back: percent layouts, durations in seconds.</summary>
    internal static class ImportSamples
    {
        /// <summary>
        /// screenWidth and screenHeight default to 0, which is how percent layouts arrive without a
        /// canvas size; pixel layouts pass one.
        /// </summary>
        public static Layout Layout(string x, string y, string w, string h, double screenWidth = 0, double screenHeight = 0)
        {
            var layout = new Layout { screenWidth = screenWidth, screenHeight = screenHeight };
            layout.Setxyzwh(x, y, w, h);
            return layout;
        }

        /// <summary>
        /// Each widget has FileSize 3 and an OriginalDataSource under /elsewhere that no test
        /// creates, so its file first looks absent locally. Name falls back to the data source.
        /// </summary>
        public static WidgetData Widget(string type, string dataSource, long duration = 5, string name = null) => new WidgetData
        {
            Type = type,
            Name = name ?? dataSource,
            DataSource = dataSource,
            OriginalDataSource = "/elsewhere/" + dataSource,
            FileSize = 3,
            Duration = duration
        };

        public static WidgetContainerData Container(string name, Layout layout, params WidgetData[] widgets)
        {
            var container = new WidgetContainerData { Uuid = Guid.NewGuid(), Name = name, Layout = layout };
            foreach (var widget in widgets)
            {
                container.Contents.Widgets.Add(widget);
            }
            return container;
        }

        public static SceneData Scene(string thumbnail, params WidgetContainerData[] containers)
        {
            // Each page uses the DURATION rule and starts with an empty PageData ready for
            // windows.
            var scene = new SceneData { Uuid = Guid.NewGuid(), Name = "page", Rules = "DURATION", Thumbnail = thumbnail, Page = new PageData() };
            foreach (var container in containers)
            {
                scene.Page.WidgetContainers.Add(container);
            }
            return scene;
        }

        public static PlayListData Playlist(string uuid, params SceneData[] scenes)
        {
            // The default size is 1920 by 1080, which percent layouts are resolved against unless
            // a test changes it.
            var playList = new PlayListData { Uuid = uuid, Name = "N-" + uuid, Width = 1920, Height = 1080 };
            foreach (var scene in scenes)
            {
                playList.SceneItems.Add(scene);
            }
            return playList;
        }
    }
}
