/*
 * Read-side model whose lowercase property names serve directly as the JSON keys.
 */
namespace brireria.Core.Device.Model.Auth
{
	/// <summary>
	/// 屏体使用者信息（GET /terminal/core/v1/screen/name/address）
	/// </summary>
	public class ScreenUserInfo
	{
		public string name { get; set; }

		public string address { get; set; }
	}
}
