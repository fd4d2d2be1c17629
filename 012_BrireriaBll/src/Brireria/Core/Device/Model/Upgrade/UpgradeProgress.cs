namespace Brireria.Core.Device.Model.Upgrade
{
    /// <summary>
    /// 升级进度（0-100）
    /// </summary>
    public class UpgradeProgress : BaseUpgradeResult
    {
        public UpgradeProgress(int progress)
        {
            Progress = progress;
        }

        public int Progress { get; }
    }
}
