/*
 * Weather widget property panel. When a widget is selected, the base calls OnSetWidgetData, which
 * loads that widget's WeatherMediaInfo metadata and exposes its DisItems list as DisplayItems.
 * Assigning DisplayItems later writes the new list back into that metadata. DataChangedCommand,
 * bound to panel edits, saves through the base save callback.
 */
using System.Windows.Controls;
using System.Windows.Input;
using Brireria.Core.Program.Model.Data;
using Brireria.Core.Program.Models.JsonModel.WeatherMedia;
using Microsoft.Practices.Composite.Presentation.Commands;

namespace Brireria.UI.Program.ViewModel.RightProperty.Weather;

/// <summary>
/// 天气组件属性面板：编辑组件元数据 WeatherMediaInfo，显示项写入其 DisItems
/// </summary>
public class WeatherPropertyControlViewModel : WidgetPropertyBaseViewModel
{
    private WeatherMediaInfo _mediaInfo;
    private List<EnvironmentDataItem> _displayItems;

    public WeatherPropertyControlViewModel()
    {
        DataChangedCommand = new DelegateCommand<object>(_ => SaveWidgetData());
    }

    /// <summary>
    /// 选中组件的天气元数据
    /// </summary>
    public WeatherMediaInfo MediaInfo
    {
        get => _mediaInfo;
        set => SetProperty(ref _mediaInfo, value);
    }

    /// <summary>
    /// 显示项列表控件（视图加载时传入）
    /// </summary>
    public ItemsControl DisListControl { get; set; }

    /// <summary>
    /// 显示项；赋值同时写入元数据的 DisItems
    /// </summary>
    public List<EnvironmentDataItem> DisplayItems
    {
        get => _displayItems;
        set
        {
            SetProperty(ref _displayItems, value);
            if (MediaInfo != null)
            {
                MediaInfo.DisItems = value;
            }
        }
    }

    /// <summary>
    /// 面板上的设置变化：保存组件数据
    /// </summary>
    public ICommand DataChangedCommand { get; }

    protected override void OnSetWidgetData(WidgetData value)
    {
        MediaInfo = value?.GetMetadata<WeatherMediaInfo>();
        // Sets the backing field directly and raises the change by hand, so loading skips the
        // DisplayItems setter and does not write the same list back into DisItems.
        _displayItems = MediaInfo?.DisItems;
        RaisePropertyChanged(nameof(DisplayItems));
    }
}
