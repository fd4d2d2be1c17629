/*
 * Replaces one scene's page content in a playlist with imported scene data; widget UUID
 * regeneration defaults to on.
 */
using Brireria.Core.Program.Model.Data;

namespace Brireria.Core.TemplateAi
{
    public interface ITemplateSceneCore
    {
        bool ReplacePageContent(PlayListData playList, int sceneIndex, SceneData imported, bool regenerateWidgetUuids = true);
    }
}
