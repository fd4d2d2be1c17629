/*
 * Same two fields as ScreenUserInfo, used for the write direction.
 */
namespace brireria.Core.Device.Model.Auth
{
	/// <summary>
	/// 修改屏体使用者信息的请求体
	/// </summary>
	public class ScreenInfo
	{
		public string name { get; set; }

		public string address { get; set; }
	}
}
