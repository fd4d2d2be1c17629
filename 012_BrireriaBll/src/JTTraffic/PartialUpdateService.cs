using brireria.Core.Device;
using brireria.Core.Device.Model.Device;
using brireria.Core.Device.Model.Protocol;
using Brireria.Core.Device.Model.JTTraffic;

namespace Brireria.Bll.JTTraffic
{
    /// <summary>
    /// 交通（JT）设备的局部更新文件、切换协议、数据加密与公共 SDK 配置。
    /// 作用于最近一次 SetDeviceModel 的设备；非交通设备没有 JT 仓储，调用不做任何事。
    /// </summary>
    public class PartialUpdateService
    {
        private static readonly PartialUpdateService _instance = new PartialUpdateService();
        public static PartialUpdateService Instance => _instance;

        private IJTRepository _jtRepository;

        private PartialUpdateService()
        {
        }

        public void SetDeviceModel(DeviceModel deviceModel)
        {
            if (deviceModel != null)
            {
                _jtRepository = new DeviceControlRepositories(deviceModel).JTRepository;
            }
        }

        /// <summary>
        /// 设备上的局部更新文件名列表
        /// </summary>
        public void GetPartialUpdate(Action<ResultData<JtFileInfo>> onResult)
        {
            _jtRepository?.GetFileNameList(JtFileType.PartialUpdate, onResult);
        }

        public void GetSwitchingProtocol(Action<ResultData<SwitchingProtocol>> onResult)
        {
            _jtRepository?.GetSwitchingProtocol(onResult);
        }

        public void SetSwitchingProtocol(SwitchingProtocol switchingProtocol, Action<ResultData<SwitchingProtocol>> onResult)
        {
            _jtRepository?.SetSwitchingProtocol(switchingProtocol, onResult);
        }

        public void GetPublicSDK(Action<ResultData<PublicSdk>> onResult)
        {
            _jtRepository?.GetPublicSDK(onResult);
        }

        public void SetPublicSDK(PublicSdk publicSdk, Action<ResultData<PublicSdk>> onResult)
        {
            _jtRepository?.SetPublicSDK(publicSdk, onResult);
        }

        public void GetEncryption(Action<ResultData<Encryption>> onResult)
        {
            _jtRepository?.GetEncryption(onResult);
        }

        public void SetEncryption(Encryption encryption, Action<ResultData<Encryption>> onResult)
        {
            _jtRepository?.SetEncryption(encryption, onResult);
        }
    }
}
