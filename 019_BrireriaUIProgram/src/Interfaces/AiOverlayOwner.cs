namespace Brireria.UI.Program.Interfaces;

/// <summary>AI 遮罩当前占用方；同一时刻只有一个功能持有遮罩。</summary>
public enum AiOverlayOwner
{
    /// <summary>无人占用。</summary>
    None,

    /// <summary>AI 美化。</summary>
    Beautify,

    /// <summary>AI 改尺寸。</summary>
    Resize
}
