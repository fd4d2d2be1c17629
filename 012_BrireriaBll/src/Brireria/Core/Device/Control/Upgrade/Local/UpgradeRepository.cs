using Brireria.Base.Network.Http.Interface;
using brireria.Core.Device.Control;
using brireria.Core.Device.Model.Device;
using brireria.Core.Device.Model.Protocol;
using brireria.Core.Device.Model.Publish;
using brireria.Core.Device.Protocol;

namespace Brireria.Core.Device.Control.Upgrade.Local
{
    public class UpgradeRepository : BaseRepository, IUpgradeRepository
    {
        private const string Prefix = "/terminal/core/v1/upgrade";

        public UpgradeRepository(DeviceModel deviceModel) : base(deviceModel)
        {
        }

        public void UploadFile(string localPath, string remotePath, HttpProgressCallback progress, Action<ResultData<GatewayFilePath>> onResult)
        {
            GatewayProtocol.Instance.UploadAsync(onResult == null ? null : new GatewayProtocolCallBack<GatewayFilePath>(onResult), DeviceModel,
                "/terminal/tools/v1/file/uploadUseBinary", localPath, remotePath, progress);
        }

        public void CheckUpgrade(string description, Action<ResultData<UpgradeCheckData>> onResult) =>
            SendPost(Prefix + "/check", new { description }, onResult);

        public void SendUpgradeCommand(UpgradeCommandData command, Action<ResultData<object>> onResult) =>
            SendPut(Prefix + "/local", command, onResult);
    }
}
