using Brireria.Core.Program.Model.Data;
using Brireria.Core.TemplateAi;

namespace Brireria.BLL.Cloud.Template
{
    /// <summary>
    /// Page replacement as the template service asks for it: converting the template's child elements
    /// into the page gives them new widget uuids.
    /// </summary>
    internal static class TemplateSceneCoreExtensions
    {
        public static bool ReplacePageContent(this ITemplateSceneCore sceneCore, PlayListData playList, int sceneIndex,
            SceneData imported, bool convertChildTemplates)
        {
            return sceneCore.ReplacePageContent(playList, sceneIndex, imported, regenerateWidgetUuids: convertChildTemplates);
        }
    }
}
