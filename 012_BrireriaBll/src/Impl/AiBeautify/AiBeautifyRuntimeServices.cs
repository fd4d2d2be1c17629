using Brireria.Bll.Interface.AiBeautify;

namespace Brireria.Bll.Impl.AiBeautify;

/// <summary>AI 美化运行时服务包。</summary>
public sealed record AiBeautifyRuntimeServices(IAiBeautifyEditorAssetService EditorAssets,
                                               IAiBeautifyEditorMediaService EditorMedia)
{
}
