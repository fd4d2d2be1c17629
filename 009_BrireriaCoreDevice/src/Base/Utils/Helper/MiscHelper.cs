/*
 * Checks the header of a LAN probe packet and sums bytes as a checksum; the two helpers share only
 * constants.
 */
namespace Brireria.Base.Utils.Helper
{
	/// <summary>
	/// 局域网探测报文的头部校验
	/// </summary>
	public static class MiscHelper
	{
		private const int PACKET_FLAG = 0x4E4F5641;
		private const int PACKET_HEADER_SIZE = 24;

		/// <summary>
		/// 报文至少有 24 字节头部，且以报文标志开头
		/// </summary>
		public static bool IsFlagValid(byte[] buffer)
		{
			return buffer != null && buffer.Length >= PACKET_HEADER_SIZE && BitConverter.ToInt32(buffer, 0) == PACKET_FLAG;
		}

		/// <summary>
		/// 按有符号字节求和，溢出回绕
		/// </summary>
		public static short CheckSum(byte[] buffer, int offset, int count)
		{
			short sum = 0;
			for (var i = 0; i < count; i++)
			{
				// Bytes count as signed, so 0xFF adds -1, and the short total wraps without error.
				sum += unchecked((sbyte)buffer[offset + i]);
			}
			return sum;
		}
	}
}
