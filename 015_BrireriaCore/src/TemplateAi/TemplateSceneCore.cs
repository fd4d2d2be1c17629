/*
 * Replaces the content of one scene in a play list with an imported scene while keeping the old
 * scene's identity. ReplacePageContent validates its inputs, works on the result of
 * iJsonConvert.CopyObject(imported), and can give every widget and container fresh Guids. It then
 * restores the old scene's Uuid, name, order, thumbnails and page Uuid and name, and stores the
 * result at the same index. Afterwards the widget ZOrder values inside each container are
 * renumbered. Every failure is logged and returns false before the play list is touched.
 */
using System;
using System.Linq;
using Brireria.Base.Log;
using Brireria.Base.Utils.Helper;
using Brireria.Core.Program.Model.Data;

namespace Brireria.Core.TemplateAi
{
    public sealed class TemplateSceneCore : ITemplateSceneCore
    {
        public bool ReplacePageContent(PlayListData playList, int sceneIndex, SceneData imported, bool regenerateWidgetUuids = true)
        {
            if (playList == null)
            {
                NLogHelper.LogWarn(LogModuleType.TemplateAi, "ReplacePageContent：playList 为空");
                return false;
            }

            if (imported?.Page == null)
            {
                NLogHelper.LogWarn(LogModuleType.TemplateAi, "ReplacePageContent：imported 或 Page 为空");
                return false;
            }

            // sceneIndex must lie between 0 and Count - 1.
            if (sceneIndex < 0 || sceneIndex >= playList.SceneItems.Count)
            {
                NLogHelper.LogWarn(LogModuleType.TemplateAi, $"ReplacePageContent：sceneIndex 越界 index={sceneIndex} count={playList.SceneItems.Count}");
                return false;
            }

            SceneData oldScene = playList.SceneItems[sceneIndex];
            if (oldScene == null)
            {
                NLogHelper.LogWarn(LogModuleType.TemplateAi, "ReplacePageContent：目标 Scene 为空");
                return false;
            }

            // Identity values are read before copying so they can be written back over whatever
            // the imported scene carried.
            Guid oldSceneUuid = oldScene.Uuid;
            Guid oldPageUuid = oldScene.Page?.Uuid ?? Guid.Empty;
            string oldPageName = oldScene.Page?.Name;
            string oldSceneName = oldScene.Name;
            int? oldOrderNumber = oldScene.OrderNumber;
            string oldThumbnail = oldScene.Thumbnail;
            string oldThumbpath = oldScene.Thumbpath;

            // Later edits apply to the returned object, so any field not restored below, such as
            // PolotnoDesignWidth and PolotnoDesignHeight logged at the end, comes from the
            // imported scene.
            var newScene = iJsonConvert.CopyObject(imported);
            if (newScene?.Page == null)
            {
                NLogHelper.LogWarn(LogModuleType.TemplateAi, "ReplacePageContent：拷贝 imported 失败");
                return false;
            }

            if (regenerateWidgetUuids)
            {
                // Regeneration runs before the identity restore and never touches the page's own
                // Uuid, so the restore below still decides that value.
                RegenerateUuids(newScene.Page);
            }

            // 场景业务主键不覆盖（规则序「场景顶层身份保留」）
            newScene.Uuid = oldSceneUuid;
            newScene.Name = oldSceneName;
            newScene.OrderNumber = oldOrderNumber;
            newScene.Thumbnail = oldThumbnail;
            newScene.Thumbpath = oldThumbpath;
            // When the old page is missing or has an empty Guid, the imported page keeps its Uuid;
            // the page name becomes empty rather than null when the old page had none.
            newScene.Page.Uuid = oldPageUuid != Guid.Empty ? oldPageUuid : newScene.Page.Uuid;
            newScene.Page.Name = oldPageName ?? string.Empty;

            playList.SceneItems[sceneIndex] = newScene;
            // Renumbering runs after the scene is stored and works on the same object now held in
            // the list.
            NormalizeWidgetZOrders(newScene.Page);

            NLogHelper.LogInfo(LogModuleType.TemplateAi,
                $"ReplacePageContent 成功 sceneIndex={sceneIndex} sceneUuid={oldSceneUuid} " +
                $"containers={newScene.Page.WidgetContainers?.Count ?? 0} " +
                $"design={newScene.PolotnoDesignWidth}x{newScene.PolotnoDesignHeight} " +
                $"canvas={playList.Width}x{playList.Height}");
            return true;
        }

        /// <summary>
        /// ZOrder 约定：每个容器内从 1 起按列表顺序连续编号。
        /// </summary>
        private static void NormalizeWidgetZOrders(PageData page)
        {
            if (page.WidgetContainers == null)
            {
                return;
            }

            foreach (var container in page.WidgetContainers)
            {
                var list = container?.Contents?.Widgets;
                if (list == null || list.Count == 0)
                {
                    continue;
                }

                for (int i = 0; i < list.Count; i++)
                {
                    // Null entries keep their slot in the numbering, so [a, null, b] gives a
                    // ZOrder 1 and b ZOrder 3; widgets held directly in page.Widgets are not
                    // renumbered.
                    if (list[i] != null)
                    {
                        list[i].ZOrder = i + 1;
                    }
                }
            }
        }

        private static void RegenerateUuids(PageData page)
        {
            // Page-level widgets, each container and each widget inside a container get a new
            // Guid; null entries are skipped.
            if (page.Widgets != null)
            {
                foreach (var w in page.Widgets)
                {
                    if (w != null)
                    {
                        w.Uuid = Guid.NewGuid();
                    }
                }
            }

            if (page.WidgetContainers == null)
            {
                return;
            }

            foreach (var container in page.WidgetContainers)
            {
                if (container == null)
                {
                    continue;
                }

                container.Uuid = Guid.NewGuid();
                if (container.Contents?.Widgets != null)
                {
                    foreach (var w in container.Contents.Widgets)
                    {
                        if (w != null)
                        {
                            w.Uuid = Guid.NewGuid();
                        }
                    }
                }
            }
        }
    }
}
