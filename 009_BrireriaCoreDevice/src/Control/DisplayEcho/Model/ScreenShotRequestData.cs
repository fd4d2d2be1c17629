/*
 * Immutable screenshot request body; JsonProperty gives Json.NET the names width, height and
 * suffix, and the get-only properties still serialize.
 */
using Newtonsoft.Json;

namespace brireria.Core.Device.Control.DisplayEcho.Model
{
	/// <summary>
	/// 截图请求：图片宽高与格式（如 "jpg"）
	/// </summary>
	public class ScreenShotRequestData
	{
		public ScreenShotRequestData(int width, int height, string suffix)
		{
			Width = width;
			Height = height;
			Suffix = suffix;
		}

		[JsonProperty("width")]
		public int Width { get; }

		[JsonProperty("height")]
		public int Height { get; }

		[JsonProperty("suffix")]
		public string Suffix { get; }
	}
}
