/*
 * Holds the state of the window that loads cabinet (receiving card) files: the target device, its
 * serial number string, and a title that depends on where files come from. Only Title raises
 * change notification; the target properties are plain auto-properties.
 */
using Brireria.Base.Uitls.Models;
using Brireria.Base.Utils.Helper;
using brireria.Core.Device.Model.Device;

namespace Brireria.UI.MonitorControl.ViewModel.LEDScreen
{
    /// <summary>
    /// 加载箱体（接收卡）文件窗口：目标设备，以及文件来自本地还是云端
    /// </summary>
    public class LoadFileViewModel : ViewModelBase
    {
        private string _title;

        public DeviceModel TargetDevice { get; set; }

        public string TargetDeviceSn { get; set; }

        public string Title
        {
            get => _title;
            set => SetProperty(ref _title, value);
        }

        /// <summary>
        /// 按来源（云端 / 本地）设置标题
        /// </summary>
        public void UpdateTitle(bool isCloud)
        {
            var files = ResourceDictionaryManager.GetResource("Control_ConfigFiles");
            // With isCloud true, the title is the CloudPlatform resource text, " - ", and the
            // Control_ConfigFiles text. With isCloud false, it is the file text alone.
            Title = isCloud ? ResourceDictionaryManager.GetResource("CloudPlatform") + " - " + files : files;
        }
    }
}
