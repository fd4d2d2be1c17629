using System.Buffers.Binary;
using System.Net;

namespace Brireria.Bll.Model.ArpData
{
    /// <summary>
    /// ARP 扩展区的帧头（22 字节，小端）：
    /// 0 标志 "NV"(2) | 2 源IP(4) + 保留(2) | 8 目标IP(4) + 保留(2) | 14 标志位(2，bit0=用户数据已加密) | 16 版本(2) | 18 帧体长度(4)。
    /// 帧体紧跟帧头。
    /// </summary>
    public class NovaFrameHead
    {
        public const int Size = 22;
        private const ushort Magic = 0x564E;
        private const ushort EncryptedFlag = 0x0001;
        private const ushort CurrentVersion = 1;

        public IPAddress SrcIp { get; set; }

        public IPAddress DstIp { get; set; }

        public bool IsEncrypted { get; set; }

        public ushort Version { get; set; } = CurrentVersion;

        /// <summary>
        /// 帧体长度
        /// </summary>
        public uint FrameLength { get; set; }

        /// <summary>
        /// 长度不足或标志不符时返回 null
        /// </summary>
        public static NovaFrameHead Parse(byte[] buffer)
        {
            if (buffer == null || buffer.Length < Size || BinaryPrimitives.ReadUInt16LittleEndian(buffer) != Magic)
            {
                return null;
            }

            return new NovaFrameHead
            {
                SrcIp = new IPAddress(buffer.AsSpan(2, 4)),
                DstIp = new IPAddress(buffer.AsSpan(8, 4)),
                IsEncrypted = (BinaryPrimitives.ReadUInt16LittleEndian(buffer.AsSpan(14)) & EncryptedFlag) != 0,
                Version = BinaryPrimitives.ReadUInt16LittleEndian(buffer.AsSpan(16)),
                FrameLength = BinaryPrimitives.ReadUInt32LittleEndian(buffer.AsSpan(18)),
            };
        }

        public byte[] ToBytes()
        {
            var bytes = new byte[Size];
            BinaryPrimitives.WriteUInt16LittleEndian(bytes, Magic);
            (SrcIp ?? IPAddress.Any).GetAddressBytes().CopyTo(bytes, 2);
            (DstIp ?? IPAddress.Any).GetAddressBytes().CopyTo(bytes, 8);
            BinaryPrimitives.WriteUInt16LittleEndian(bytes.AsSpan(14), IsEncrypted ? EncryptedFlag : (ushort)0);
            BinaryPrimitives.WriteUInt16LittleEndian(bytes.AsSpan(16), Version);
            BinaryPrimitives.WriteUInt32LittleEndian(bytes.AsSpan(18), FrameLength);
            return bytes;
        }
    }
}
