/*
 * Extension check on DeviceModel that returns false for a null model, a missing SFConfig or
 * ConfigInfo, or a JT device.
 */
using brireria.Core.Device.Model.Device;

namespace Brireria.Core.Device.Model.TbPublicSdk
{
	/// <summary>
	/// 公版 SDK 是否可用：非交通设备，且能力集中带公版 SDK
	/// </summary>
	public static class TbPublicSdkSupport
	{
		public static bool IsTbPublicSdkSupported(this DeviceModel deviceModel)
		{
			return deviceModel != null && !deviceModel.IsJtDevice() && deviceModel.SFConfig?.ConfigInfo?.TbPublicSdk == true;
		}
	}
}
