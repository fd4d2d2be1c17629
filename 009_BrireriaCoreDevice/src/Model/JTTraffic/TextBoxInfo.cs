/*
 * Decodes the subtitle box flags from the response bytes.
 */
namespace Brireria.Core.Device.Model.JTTraffic
{
	/// <summary>
	/// 字幕框参数：抗锯齿、自适应、流式播放各占一个字节（0/1）
	/// </summary>
	public class TextBoxInfo
	{
		public bool IsTextAntiAliasing { get; set; }

		public bool IsTextAdaptation { get; set; }

		public bool IsStreamingPlayback { get; set; }

		/// <summary>
		/// 解析回应中指令码之后的字节
		/// </summary>
		public static TextBoxInfo ByteArrayToObject(byte[] data)
		{
			// Only a byte equal to exactly 1 sets a flag, so a 2 or a missing byte reads false. A
			// two-byte reply leaves IsStreamingPlayback false.
			return new TextBoxInfo
			{
				IsTextAntiAliasing = data.Length > 0 && data[0] == 1,
				IsTextAdaptation = data.Length > 1 && data[1] == 1,
				IsStreamingPlayback = data.Length > 2 && data[2] == 1,
			};
		}
	}
}
