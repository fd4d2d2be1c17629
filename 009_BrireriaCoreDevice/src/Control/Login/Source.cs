/*
 * Login origin details: type, platform number and platform version.
 */
namespace brireria.Core.Device.Control.Login
{
	/// <summary>
	/// 登录请求的来源信息
	/// </summary>
	public class Source
	{
		public int type { get; set; }

		public int platform { get; set; }

		public string platformVersion { get; set; }
	}
}
