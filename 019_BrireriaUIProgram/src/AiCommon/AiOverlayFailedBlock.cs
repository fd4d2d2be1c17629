using Brireria.Base.Uitls.Models;

namespace Brireria.UI.Program.AiCommon;

/// <summary>遮罩失败态：提示文案与两个按钮文案（主 = 重试，次 = 撤回）。</summary>
public sealed class AiOverlayFailedBlock : ViewModelBase
{
    private string _message = string.Empty;
    private string _primaryText = string.Empty;
    private string _secondaryText = string.Empty;

    public string Message
    {
        get => _message;
        set => SetProperty(ref _message, value);
    }

    public string PrimaryText
    {
        get => _primaryText;
        set => SetProperty(ref _primaryText, value);
    }

    public string SecondaryText
    {
        get => _secondaryText;
        set => SetProperty(ref _secondaryText, value);
    }
}
