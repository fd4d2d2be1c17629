/*
 * Rewrites one scene's page so that it holds a single full-page picture widget pointing at a
 * stored page image, and drops every other widget. The image file must exist before anything is
 * changed. The play list size sets the layout, and the scene duration or a default sets how long
 * the picture shows.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using Brireria.Base.Log;
using Brireria.Core.Program.Model.Data;
using Brireria.Core.Program.Models.Enums;
using Brireria.Core.Program.Models.JsonModel;

namespace Brireria.Bll.Impl.AiBeautify
{
    internal static class AiBeautifyPagePictureBuilder
    {
        // 无 scene.Duration 时的兜底默认时长
        private const long DefaultDurationMs = 10000L;

        /// <summary>单控件全页 PICTURE。</summary>
        public static void Replace(PlayListData playList, SceneData scene, string md5LowerHex,
            string imageAbsolutePath, string logPrefix = "AiBeautify")
        {
            // This check comes first, so a missing file throws FileNotFoundException while the
            // scene is still untouched.
            if (!File.Exists(imageAbsolutePath))
                throw new FileNotFoundException(
                    "【AiBeautify】pageImages 文件缺失 md5=" + md5LowerHex, imageAbsolutePath);

            const string zero = "0";
            // Width and height are clamped to at least 1, so a play list reporting a width of 0
            // gets a layout 1 wide, anchored at the origin.
            var playW = (int)Math.Max(1, playList.Width);
            var playH = (int)Math.Max(1, playList.Height);
            var repackLayout = new Layout { x = zero, y = zero, width = playW.ToString(), height = playH.ToString() };

            var fileSize = new FileInfo(imageAbsolutePath).Length;
            // A duration that is null, 0 or negative falls back to DefaultDurationMs; for example,
            // a scene Duration of 0 gives 10000.
            var pageDur = scene.Duration is > 0 ? scene.Duration.Value : DefaultDurationMs;

            // DataSource holds only the md5 plus a .png suffix, while OriginalDataSource and
            // ShowPic keep the absolute path. The same Layout instance is shared with the
            // container below.
            var widget = new WidgetData
            {
                Uuid = Guid.NewGuid(),
                Name = "AiBeautifyPageImage",
                Type = MediaTypeEnum.PICTURE.ToString(),
                OriginalType = MediaTypeEnum.PICTURE.ToString(),
                AiGenerated = true,
                Enable = true,
                ZOrder = 1,
                Duration = pageDur,
                RepeatCount = 1,
                DisplayRatio = "FULL",
                BackgroundColor = "#00000000",
                OriginalDataSource = imageAbsolutePath,
                DataSource = md5LowerHex + ".png",
                ShowPic = imageAbsolutePath,
                FileSize = fileSize,
                Layout = repackLayout,
                Constraints = new System.Collections.Generic.List<Constraints>
                {
                    new()
                    {
                        StartTime = "1970-01-01T00:00:00Z+8:00",
                        EndTime = "4012-01-01T23:59:59Z+8:00",
                        Cron = new System.Collections.Generic.List<string> { "0 0 0 ? * 1,2,3,4,5,6,7" }
                    }
                }
            };

            var wc = new WidgetContainerData
            {
                Uuid = Guid.NewGuid(),
                Name = "AiBeautifyPageImage",
                ZOrder = 1,
                Enable = true,
                PCType = 1,
                Layout = repackLayout,
                Contents = new Contents { Widgets = new ObservableCollection<WidgetData> { widget } }
            };

            // Both collections are replaced rather than edited, so the page ends up with exactly
            // this one container and no loose widgets.
            scene.Page.WidgetContainers = new ObservableCollection<WidgetContainerData> { wc };
            scene.Page.Widgets = new ObservableCollection<WidgetData>();
            NLogHelper.LogInfo(LogModuleType.LocalPlaylist,
                $"【{logPrefix}】page→PICTURE pl={playList.Uuid} page={scene.Uuid} md5={md5LowerHex}");
        }
    }
}
