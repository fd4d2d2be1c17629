/*
 * One font entry in the font update body, serialized under fontName and fileName whatever the C#
 * property names are.
 */
using Newtonsoft.Json;

namespace Brireria.Core.Device.Model.Publish
{
	/// <summary>
	/// 设备上的一个字体：字体名与字体文件名
	/// </summary>
	public class FontUpdateItem
	{
		public FontUpdateItem(string fontName, string fileName)
		{
			FontName = fontName;
			FileName = fileName;
		}

		[JsonProperty("fontName")]
		public string FontName { get; set; }

		[JsonProperty("fileName")]
		public string FileName { get; set; }
	}
}
