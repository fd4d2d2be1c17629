using System.Security.Cryptography;
using System.Text;

namespace Brireria.Bll.Model.ArpData
{
    /// <summary>
    /// 由设备序列号生成 ARP 帧用户数据的加密密钥（16 字节）
    /// </summary>
    public static class NovaKeyGenerator
    {
        /// <summary>
        /// SN 为空时返回 null
        /// </summary>
        public static byte[] GenerateKeyFromSn(string sn)
        {
            if (string.IsNullOrWhiteSpace(sn))
            {
                return null;
            }
            return SHA256.HashData(Encoding.UTF8.GetBytes(sn.Trim())).AsSpan(0, 16).ToArray();
        }
    }
}
