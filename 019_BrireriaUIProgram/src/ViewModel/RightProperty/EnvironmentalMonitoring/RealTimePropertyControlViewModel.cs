using Brireria.Core.Program.Model.Data;
using Brireria.Core.Program.Models.JsonModel.WeatherMedia.RealTimeMedia;

namespace Brireria.UI.Program.ViewModel.RightProperty.EnvironmentalMonitoring
{
    /// <summary>
    /// 实时媒体（温湿度等）组件属性面板：编辑组件元数据 RealTimeMediaInfo
    /// </summary>
    public class RealTimePropertyControlViewModel : WidgetPropertyBaseViewModel
    {
        private RealTimeMediaInfo _mediaInfo;

        /// <summary>
        /// 选中组件的实时媒体元数据
        /// </summary>
        public RealTimeMediaInfo MediaInfo
        {
            get => _mediaInfo;
            set => SetProperty(ref _mediaInfo, value);
        }

        protected override void OnSetWidgetData(WidgetData value)
        {
            MediaInfo = value?.GetMetadata<RealTimeMediaInfo>();
        }
    }
}
