/*
 * Stateless helpers that copy a byte range as signed bytes, write int or short values into an
 * array at an offset, and parse JSON with DataContractJsonSerializer.
 */
using System.Runtime.Serialization.Json;
using System.Text;

namespace Brireria.Base.Utils.Helper
{
	/// <summary>
	/// 字节序列转换（小端序）
	/// </summary>
	public static class XBitConverter
	{
		public static sbyte[] BytesToSBytes(byte[] buffer, int offset, int count)
		{
			// A null buffer or a bad range returns null rather than throwing.
			if (buffer == null || offset < 0 || count < 0 || offset + count > buffer.Length)
			{
				return null;
			}

			var result = new sbyte[count];
			for (var i = 0; i < count; i++)
			{
				result[i] = unchecked((sbyte)buffer[offset + i]);
			}
			return result;
		}

		public static void IntToBytes(byte[] buffer, int offset, int value)
		{
			// The four-byte Span is exactly the int's size, so TryWriteBytes always fits; a range
			// past the buffer end throws in the Span constructor instead.
			BitConverter.TryWriteBytes(new Span<byte>(buffer, offset, sizeof(int)), value);
		}

		public static void ShortToBytes(byte[] buffer, int offset, short value)
		{
			BitConverter.TryWriteBytes(new Span<byte>(buffer, offset, sizeof(short)), value);
		}

		/// <summary>
		/// 用 DataContractJsonSerializer 解析 JSON
		/// </summary>
		public static T DataContractJsonDeserialize<T>(string json)
		{
			using var stream = new MemoryStream(Encoding.UTF8.GetBytes(json));
			return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(stream);
		}
	}
}
