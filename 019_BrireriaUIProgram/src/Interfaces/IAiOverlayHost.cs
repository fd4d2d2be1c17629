using Brireria.UI.Program.AiCommon;

namespace Brireria.UI.Program.Interfaces;

/// <summary>承载 AI 遮罩的编辑区宿主：遮罩状态、占用权与挂载。</summary>
public interface IAiOverlayHost
{
    /// <summary>遮罩 ViewModel。</summary>
    AiCommonOverlayViewModel AiOverlayState { get; }

    /// <summary>当前占用方。</summary>
    AiOverlayOwner OverlayOwner { get; }

    /// <summary>申请占用；他人占用时返回 false，同一占用方可重入。</summary>
    bool TryBeginOverlay(AiOverlayOwner owner);

    /// <summary>占用方结束遮罩：隐藏并释放占用。</summary>
    void EndOverlay(AiOverlayOwner owner);

    /// <summary>仅隐藏遮罩并解除编辑区锁定，保留占用方（切回页面时续显）。</summary>
    void HideOverlayVisual();

    /// <summary>请求 View 把遮罩挂到可视树。</summary>
    void RequestOverlayMount();

    /// <summary>遮罩期间锁定编辑区。</summary>
    void SetOverlayBusy(bool busy);
}
