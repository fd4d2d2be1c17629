/*
 * Reports transfer progress as a BaseUpgradeResult; both byte counts are get-only and are set once
 * by the constructor.
 */
using Brireria.Core.Device.Model.Upgrade;

namespace Brireria.Bll.Model.Upgrade
{
    /// <summary>
    /// 传输（上传/下载）进度：总字节数与已传输字节数
    /// </summary>
    public class TransferringResult : BaseUpgradeResult
    {
        public TransferringResult(long total, long transferred)
        {
            Total = total;
            Transferred = transferred;
        }

        public long Total { get; }

        public long Transferred { get; }
    }
}
