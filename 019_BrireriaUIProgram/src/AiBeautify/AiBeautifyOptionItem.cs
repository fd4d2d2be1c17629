/*
 * Bindable option entry for AI beautify choices, with an id, a display name, an optional icon URL
 * and an image URL type. Every setter goes through the base SetProperty.
 */
using Brireria.Base.Uitls.Models;

namespace Brireria.UI.Program.AiBeautify;

/// <summary>AI 美化易变选项（列表/时长/方向）ViewModel。</summary>
public sealed class AiBeautifyOptionItem : ViewModelBase
{
    private string _id = string.Empty;
    public string Id { get => _id; set => SetProperty(ref _id, value); }

    private string _name = string.Empty;
    /// <summary>列表名称或「N秒」展示文案。</summary>
    public string Name { get => _name; set => SetProperty(ref _name, value); }

    private string? _iconUrl;
    public string? IconUrl { get => _iconUrl; set => SetProperty(ref _iconUrl, value); }

    /// <summary>
    /// ImageUrlType starts as "Https" unless a caller sets it.
    /// </summary>
    private string _imageUrlType = "Https";
    public string ImageUrlType { get => _imageUrlType; set => SetProperty(ref _imageUrlType, value); }
}
