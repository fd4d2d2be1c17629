using Brireria.Base.Network.Http.Interface;
using brireria.Core.Device.Model.Protocol;
using brireria.Core.Device.Model.Publish;

namespace Brireria.Core.Device.Control.Upgrade.Local
{
    /// <summary>
    /// 本地升级：上传升级包、升级可行性校验与下发升级命令
    /// </summary>
    public interface IUpgradeRepository
    {
        /// <summary>
        /// 上传升级包到设备的 remotePath，progress 为 (已传输, 总数)
        /// </summary>
        void UploadFile(string localPath, string remotePath, HttpProgressCallback progress, Action<ResultData<GatewayFilePath>> onResult);

        /// <summary>
        /// 把升级包描述交给设备做可行性校验，result 为 CheckIsCanUpgradeResult 的值
        /// </summary>
        void CheckUpgrade(string description, Action<ResultData<UpgradeCheckData>> onResult);

        /// <summary>
        /// 下发升级命令
        /// </summary>
        void SendUpgradeCommand(UpgradeCommandData command, Action<ResultData<object>> onResult);
    }
}
