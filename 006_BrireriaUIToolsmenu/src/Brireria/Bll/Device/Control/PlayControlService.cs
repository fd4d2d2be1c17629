using brireria.Core.Device;
using brireria.Core.Device.Model.Device;
using brireria.Core.Device.Model.Protocol;
using brireria.Core.Device.Model.Publish;

namespace Brireria.Bll.Device.Control
{
    /// <summary>
    /// 播放控制相关的设备操作。作用于最近一次 SetDeviceModel 的设备；未设置时不请求也不回调。
    /// </summary>
    public class PlayControlService
    {
        public static PlayControlService Instance { get; } = new PlayControlService();

        private DeviceModel _deviceModel;

        private PlayControlService()
        {
        }

        public void SetDeviceModel(DeviceModel deviceModel)
        {
            _deviceModel = deviceModel;
        }

        /// <summary>
        /// 把本地文件上传到设备的 remotePath（目录加文件名）
        /// </summary>
        public void SetFile(string localPath, string remotePath, Action<ResultData<GatewayFilePath>> onResult)
        {
            if (_deviceModel == null)
            {
                return;
            }

            new DeviceControlRepositories(_deviceModel).ScreenControlRepository.UploadFile(localPath, remotePath, onResult);
        }
    }
}
