using System.Buffers.Binary;
using System.Text;
using Newtonsoft.Json;

namespace Brireria.Bll.Model.ArpData
{
    /// <summary>
    /// 帧体的 TLV 数据（小端）：0 命令码(4) | 4 错误码(4) | 8 用户数据长度(4) | 12 用户数据（JSON，可能已加密）
    /// </summary>
    public class NovaTlvData
    {
        /// <summary>
        /// Fixed header of three 4-byte little-endian fields: command code, error code, user-data
        /// length.
        /// </summary>
        public const int HeaderSize = 12;

        /// <summary>
        /// 命令码，见 NovaCommandCode
        /// </summary>
        public uint CommandCode { get; set; }

        /// <summary>
        /// 0 表示成功
        /// </summary>
        public int ErrorCode { get; set; }

        /// <summary>
        /// 用户数据（解密后）
        /// </summary>
        public byte[] UserData { get; set; } = Array.Empty<byte>();

        /// <summary>
        /// 用户数据按 JSON 解析；为空或无法解析时返回 null
        /// </summary>
        public T GetUserData<T>() where T : class
        {
            if (UserData == null || UserData.Length == 0)
            {
                return null;
            }
            try
            {
                // Invalid UTF-8 bytes are replaced, not thrown, so only JSON errors reach the
                // catch and give null.
                return JsonConvert.DeserializeObject<T>(Encoding.UTF8.GetString(UserData));
            }
            catch (JsonException)
            {
                return null;
            }
        }

        /// <summary>
        /// Returns null if the body is shorter than the header or the declared length overruns it.
        /// dataOffset is always 12, and dataLength stays 0 on failure. Bytes after the user data
        /// are ignored.
        /// </summary>
        internal static NovaTlvData Parse(byte[] body, out int dataOffset, out int dataLength)
        {
            dataOffset = HeaderSize;
            dataLength = 0;
            if (body == null || body.Length < HeaderSize)
            {
                return null;
            }
            var length = BinaryPrimitives.ReadUInt32LittleEndian(body.AsSpan(8));
            // Unsigned compare against the bytes left, so a huge length is rejected before the int
            // cast. Example: a 20-byte body allows at most 8.
            if (length > body.Length - HeaderSize)
            {
                return null;
            }
            dataLength = (int)length;
            return new NovaTlvData
            {
                CommandCode = BinaryPrimitives.ReadUInt32LittleEndian(body),
                ErrorCode = BinaryPrimitives.ReadInt32LittleEndian(body.AsSpan(4)),
                UserData = body.AsSpan(HeaderSize, dataLength).ToArray(),
            };
        }

        /// <summary>
        /// Writes the passed userData, not UserData, so the caller chooses the form to send. The
        /// length field is userData.Length.
        /// </summary>
        internal byte[] ToBytes(byte[] userData)
        {
            var bytes = new byte[HeaderSize + userData.Length];
            BinaryPrimitives.WriteUInt32LittleEndian(bytes, CommandCode);
            BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(4), ErrorCode);
            BinaryPrimitives.WriteUInt32LittleEndian(bytes.AsSpan(8), (uint)userData.Length);
            userData.CopyTo(bytes, HeaderSize);
            return bytes;
        }
    }
}
