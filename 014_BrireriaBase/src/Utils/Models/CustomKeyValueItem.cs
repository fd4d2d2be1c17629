/*
 * Pairs a renameable display name with a fixed value. The Name setter goes through the base
 * class's SetProperty, so the name can be updated in place.
 */
using Brireria.Base.Uitls.Models;

namespace Brireria.Base.Utils.Models;

/// <summary>
/// 下拉选项：显示名称 + 值（名称可随语言切换刷新）
/// </summary>
public class CustomKeyValueItem<T> : ViewModelBase
{
    private string _name;

    public CustomKeyValueItem(string name, T value)
    {
        _name = name;
        Value = value;
    }

    public string Name
    {
        get => _name;
        set => SetProperty(ref _name, value);
    }

    public T Value { get; }
}
