namespace Brireria.Core.Program.PolotnoImport.Model;

/// <summary>
/// 场景转 JSON 的选项。
/// </summary>
public sealed class SceneToPolotnoJsonOptions : PolotnoTransformOptionsBase
{
    /// <summary>JSON 是否缩进。</summary>
    public bool Indented { get; init; }
}
