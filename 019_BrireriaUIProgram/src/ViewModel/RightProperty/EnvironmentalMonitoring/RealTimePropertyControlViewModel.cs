/*
 * Edits the font size and text color of a real-time media widget by writing straight into its
 * metadata object. Selecting a widget loads the metadata and re-raises the two derived properties.
 * Each edit then rebuilds the widget's preview and saves.
 */
using Brireria.Core.Program.Model.Data;
using Brireria.Core.Program.Models.JsonModel.WeatherMedia.RealTimeMedia;
using Brireria.UI.Program.qt;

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

        /// <summary>
        /// 文字字号；改动同步预览并保存
        /// </summary>
        public int FontSize
        {
            // Reads 0 when the metadata, text info or font is missing.
            get => MediaInfo?.TextInfo?.Font?.Size ?? 0;
            set
            {
                // Without a font the edit is dropped, with no preview rebuild and no save.
                if (MediaInfo?.TextInfo?.Font == null)
                {
                    return;
                }
                MediaInfo.TextInfo.Font.Size = value;
                PreviewAndSave();
            }
        }

        /// <summary>
        /// 文字颜色；改动同步预览并保存
        /// </summary>
        public string TextColor
        {
            get => MediaInfo?.TextInfo?.TextColor;
            set
            {
                // Without text info the color edit is dropped and nothing is saved.
                if (MediaInfo?.TextInfo == null)
                {
                    return;
                }
                MediaInfo.TextInfo.TextColor = value;
                PreviewAndSave();
            }
        }

        protected override void OnSetWidgetData(WidgetData value)
        {
            // A null widget clears MediaInfo, so FontSize reads 0 and TextColor reads null.
            MediaInfo = value?.GetMetadata<RealTimeMediaInfo>();
            // FontSize and TextColor have no backing fields, so their change must be raised by
            // hand after MediaInfo changes.
            RaisePropertyChanged(nameof(FontSize));
            RaisePropertyChanged(nameof(TextColor));
        }

        /// <summary>
        /// 以改后的组件数据重建预览，再保存节目
        /// </summary>
        internal void PreviewAndSave()
        {
            // The preview is looked up by the widget Uuid; if none is found, the rebuild is
            // skipped but the save still runs.
            PreviewManager.Instance.GetWidgetPreview(SelectWidget?.Uuid.ToString())?.InitWidget();
            SaveWidgetData();
        }
    }
}
