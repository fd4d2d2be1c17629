using System.Windows;
using Brireria.Base.Uitls.Models;

namespace Brireria.UI.Program.AiCommon;

/// <summary>遮罩阶段 chip：文案、状态与图标资源。</summary>
public sealed class AiOverlayStepItem : ViewModelBase
{
    private string _label = string.Empty;
    private AiOverlayStepState _state;
    private string _iconResourceKey = string.Empty;
    private object? _icon;

    public string Label
    {
        get => _label;
        set => SetProperty(ref _label, value);
    }

    public AiOverlayStepState State
    {
        get => _state;
        set => SetProperty(ref _state, value);
    }

    /// <summary>图标资源键；改变后需调用 <see cref="RefreshIcon"/> 重新取图。</summary>
    public string IconResourceKey
    {
        get => _iconResourceKey;
        set => SetProperty(ref _iconResourceKey, value);
    }

    /// <summary>按资源键解析出的图标（主题切换后重取）；资源不存在时为 null。</summary>
    public object? Icon
    {
        get => _icon;
        private set => SetProperty(ref _icon, value);
    }

    /// <summary>从当前应用资源中按 <see cref="IconResourceKey"/> 重新取图标。</summary>
    public void RefreshIcon()
    {
        Icon = string.IsNullOrEmpty(IconResourceKey) ? null : Application.Current?.TryFindResource(IconResourceKey);
    }
}
