/*
 * Bundles one partial device update. Status and login flag are nullable, so "not given" stays
 * distinct from Offline or false. The constructor fills four members; firmware version and
 * capability set are assigned afterwards through their setters.
 */
using brireria.Core.Device.Model.Auth;

namespace brireria.Core.Device.Model.Device
{
	/// <summary>
	/// 一次设备状态更新：只有非 null 的项会写入设备
	/// </summary>
	public class DeviceUpdateModel
	{
		public DeviceUpdateModel(DeviceStatus? deviceStatus = null, string token = null, string userName = null, bool? isLogin = null)
		{
			DeviceStatus = deviceStatus;
			Token = token;
			UserName = userName;
			IsLogin = isLogin;
		}

		public DeviceStatus? DeviceStatus { get; set; }

		public string Token { get; set; }

		public string UserName { get; set; }

		public bool? IsLogin { get; set; }

		public FirmwareVersionInfo FirmwareVersionInfo { get; set; }

		public SupportedFunctionConfig SupportedFunctionConfig { get; set; }
	}
}
