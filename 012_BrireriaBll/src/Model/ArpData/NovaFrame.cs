using System.Security.Cryptography;

namespace Brireria.Bll.Model.ArpData
{
    /// <summary>
    /// ARP 扩展区中的一帧：帧头 + 帧体。加密时只加密用户数据（AES-128-CBC，PKCS7，IV 为 0，密钥由 SN 生成）。
    /// </summary>
    public class NovaFrame
    {
        public NovaFrameHead Head { get; set; }

        public NovaFrameBody Body { get; set; }

        /// <summary>
        /// 解析一帧；needDecrypt 且有密钥、帧头标明已加密时解密用户数据。格式不符或解密失败时返回 null。
        /// </summary>
        public static NovaFrame Parse(byte[] buffer, bool needDecrypt, byte[] key)
        {
            var head = NovaFrameHead.Parse(buffer);
            if (head == null || buffer.Length < NovaFrameHead.Size + head.FrameLength)
            {
                return null;
            }

            var bodyBytes = buffer.AsSpan(NovaFrameHead.Size, (int)head.FrameLength).ToArray();
            var body = NovaFrameBody.Parse(bodyBytes);
            if (body == null)
            {
                return null;
            }

            if (needDecrypt && key != null && head.IsEncrypted && body.TlvData.UserData.Length > 0)
            {
                try
                {
                    body.TlvData.UserData = CreateAes(key).DecryptCbc(body.TlvData.UserData, new byte[16]);
                }
                catch (CryptographicException)
                {
                    return null;
                }
            }

            return new NovaFrame { Head = head, Body = body };
        }

        /// <summary>
        /// 组帧；key 不为 null 时加密用户数据
        /// </summary>
        public static byte[] Build(System.Net.IPAddress srcIp, System.Net.IPAddress dstIp, uint commandCode, byte[] userData, byte[] key)
        {
            userData ??= Array.Empty<byte>();
            var encrypted = key != null && userData.Length > 0;
            var data = encrypted ? CreateAes(key).EncryptCbc(userData, new byte[16]) : userData;
            var body = new NovaTlvData { CommandCode = commandCode }.ToBytes(data);
            var head = new NovaFrameHead { SrcIp = srcIp, DstIp = dstIp, IsEncrypted = encrypted, FrameLength = (uint)body.Length }.ToBytes();
            var frame = new byte[head.Length + body.Length];
            head.CopyTo(frame, 0);
            body.CopyTo(frame, head.Length);
            return frame;
        }

        private static Aes CreateAes(byte[] key)
        {
            var aes = Aes.Create();
            aes.Key = key;
            return aes;
        }
    }
}
