/*
 * Body and reply shape for the font endpoint. The empty constructor lets a GET reply be
 * deserialized, and there Fonts stays null unless the JSON carries fonts.
 */
using Newtonsoft.Json;

namespace Brireria.Core.Device.Model.Publish
{
	/// <summary>
	/// /terminal/core/v1/update/font：PUT 登记上传的字体（IsAdd 为追加），GET 读取设备已有字体与字体上传目录
	/// </summary>
	public class FontUpdateModel
	{
		public FontUpdateModel()
		{
		}

		public FontUpdateModel(List<FontUpdateItem> fonts, bool isAdd)
		{
			Fonts = fonts;
			IsAdd = isAdd;
		}

		[JsonProperty("fonts")]
		public List<FontUpdateItem> Fonts { get; set; }

		[JsonProperty("isAdd")]
		public bool IsAdd { get; set; }

		/// <summary>
		/// 字体上传目录（设备路径）
		/// </summary>
		[JsonProperty("fontPath")]
		public string FontPath { get; set; }
	}
}
