/*
 * With no JsonProperty attributes, the lowercase property names themselves become the JSON keys.
 */
namespace brireria.Core.Device.Model.Auth
{
	/// <summary>
	/// PUT /terminal/core/v1/login/account/modify 的请求体
	/// </summary>
	public class ChangePwdReqData
	{
		public string username { get; set; }

		public string oldPassword { get; set; }

		public string newPassword { get; set; }
	}
}
