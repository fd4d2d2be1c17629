namespace Brireria.UI.Program.AiBeautify;

/// <summary>AI 胶囊按钮条的显示态（AI 改尺寸按钮另行控制）。</summary>
public enum AiCapsuleMode
{
    /// <summary>不显示美化相关按钮。</summary>
    Hidden,

    /// <summary>仅「AI 美化」入口。</summary>
    BeautifyOnly,

    /// <summary>「撤回」与「重新美化」。</summary>
    RevertAndRebeautify,

    /// <summary>同 <see cref="Hidden"/>：无美化按钮。</summary>
    None = Hidden,

    /// <summary>同 <see cref="Hidden"/>：胶囊关闭（PlayListEdit 以 AiCapsuleDisplayMode.Off 称之）。</summary>
    Off = Hidden
}
