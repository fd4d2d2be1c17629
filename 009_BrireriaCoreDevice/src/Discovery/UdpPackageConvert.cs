/*
 * Builds and parses discovery packets made of a 24-byte header followed by an optional payload.
 * OnCreatePackage writes the flag, sequence, match code, search type, payload length, a payload
 * checksum and a header checksum into the header. OnParsePackage accepts a reply only if the flag,
 * both checksums, the exact length, the match code and the response type all agree. It then
 * returns the payload as UTF-8 text.
 */
using System.Text;
using Brireria.Base.Network;
using Brireria.Base.Uitls;
using Brireria.Base.Utils.Helper;

namespace brireria.Core.Device.Discovery
{
	/// <summary>
	/// 应用层探测报文打包/解析。
	/// </summary>
	public class UdpPackageConvert : IUdpPackageConvert
	{
		private readonly ushort MATCHING_CODE = 0x8855;       // 实际探测用的 MatchingCode
		private readonly ushort WHAT_SEARCH_ALL = 0x81;
		private readonly ushort WHAT_SEARCH_INFO = 0x01;
		/// <summary>
		/// Adds the bytes as signed values into a short, letting the sum wrap; a null conversion
		/// result gives 0.
		/// </summary>
		private short CheckSum(byte[] buffer, int offset, int count)
		{
			var buff = XBitConverter.BytesToSBytes(buffer, offset, count);

			short sum = 0;
			if (buff != null)
				for (var i = 0; i < count; i++)
					sum += buff[i];

			return sum;
		}

		/// <summary>
		/// Header field offsets: the flag at 0, the sequence at 4, the match code at 8, the search
		/// type at 10, an int at 12, the payload length at 16, the payload checksum at 20 and the
		/// header checksum at 22.
		/// </summary>
		private const int PACKET_DATA_OFFSET  = 24;

		private const int PACKET_HEADER_SIZE  = 24;
		private const int PACKET_FLAG         = 0x4E4F5641;
		private const int PACKET_SEQUENCE_OFFSET    = 4;
		private const int PACKET_TYPE_OFFSET  = 8;
		private const int PACKET_ARG1_OFFSET  = 10;
		private const int PACKET_ARG2_OFFSET  = 12;
		private const int PACKET_DATA_LEN_OFFSET    = 16;
		private const int PACKET_HRESEVD_OFFSET     = 20;
		private const int PACKET_HCHECK_SUM_OFFSET  = 22;

		/// <summary>
		/// 创建“探测请求”UDP 应用层报文，保持原有 24 字节头部与校验逻辑不变。
		/// </summary>
		public byte[] OnCreatePackage(byte[] buffer = null, int offset = 0, int count = 0)
		{
			byte[] result;
			if (buffer != null)
			{
				// The payload is copied behind the header; a 100-byte payload gives a 124-byte
				// packet with 100 in the length field.
				result = new byte[count + PACKET_DATA_OFFSET];
				Array.Copy(buffer, offset, result, PACKET_DATA_OFFSET, count);
			}
			else
				result = new byte[PACKET_HEADER_SIZE];

			XBitConverter.IntToBytes (result, 0, PACKET_FLAG);
			XBitConverter.IntToBytes (result, PACKET_SEQUENCE_OFFSET, -1);
			XBitConverter.ShortToBytes (result, PACKET_TYPE_OFFSET, (short)MATCHING_CODE);
			XBitConverter.ShortToBytes (result, PACKET_ARG1_OFFSET, (short)WHAT_SEARCH_ALL);
			// Written as an int, so it fills bytes 12 to 15.
			XBitConverter.IntToBytes (result, PACKET_ARG2_OFFSET, 1);
			XBitConverter.IntToBytes (result, PACKET_DATA_LEN_OFFSET, count);
			if (count > 0)
			{
				// The payload checksum is written only when there is a payload; otherwise those
				// bytes stay zero.
				var checkSum = CheckSum (result, PACKET_DATA_OFFSET, count);
				XBitConverter.ShortToBytes (result, PACKET_HRESEVD_OFFSET, checkSum);
			}
			// Computed last, over bytes 0 to 21, so it covers every header field written above,
			// including the payload checksum.
			short check = CheckSum (result, 0, PACKET_HCHECK_SUM_OFFSET);
			XBitConverter.ShortToBytes (result, PACKET_HCHECK_SUM_OFFSET, check);
			return result;
		}
		/// <summary>
		/// 解析应用层响应并返回 JSON 字符串。
		/// 说明：若校验失败或 what 非 WHAT_SEARCH_INFO，将返回空字符串。
		/// </summary>
		public string OnParsePackage(byte[] buffer)
		{
			if (MiscHelper.IsFlagValid (buffer))
			{
				var count = buffer.Length;
				var check = BitConverter.ToInt16(buffer, PACKET_HCHECK_SUM_OFFSET);
				var check1 = MiscHelper.CheckSum (buffer, 0, PACKET_HCHECK_SUM_OFFSET);
				// The stored header checksum is compared with MiscHelper.CheckSum over the same 22
				// bytes.
				if (check == check1)
				{
					var matchCode = BitConverter.ToInt16(buffer, PACKET_TYPE_OFFSET);
					var what = BitConverter.ToInt16(buffer, PACKET_ARG1_OFFSET);
					var dataLen = BitConverter.ToInt32(buffer, PACKET_DATA_LEN_OFFSET);
					// Requires a non-empty payload and a buffer exactly header plus payload long;
					// trailing or missing bytes reject the packet.
					if (dataLen > 0 && dataLen + PACKET_DATA_OFFSET == count)
					{
						var check2 = BitConverter.ToInt16(buffer, PACKET_HRESEVD_OFFSET);
						check1 = MiscHelper.CheckSum(buffer, PACKET_DATA_OFFSET, dataLen);
						if (check2 == check1 && matchCode == (short)MATCHING_CODE && what == WHAT_SEARCH_INFO)
						{
							return Encoding.UTF8.GetString(buffer, PACKET_DATA_OFFSET, dataLen);
						}
					}
				}
			}
			return "";
		}
	}
}
