namespace Brireria.Core.Device.Model.Upgrade
{
    /// <summary>
    /// 升级失败的原因：设备或网关给出的错误码与描述
    /// </summary>
    public class UpgradeFailedResult : BaseUpgradeResult
    {
        public int ErrorCode { get; set; }

        public string Description { get; set; }
    }
}
