/*
 * Forwards to the out-based lookup, so the value passed in through ref is ignored and always
 * overwritten.
 */
using brireria.Core.Device.Model.Device;

namespace brireria.Core.Device
{
	/// <summary>
	/// 以 ref 传入设备的查询形式（发布任务执行器这样调用）；查不到时设备为 null
	/// </summary>
	public static class DeviceManagerExtensions
	{
		public static bool QueryDeviceModelsBySn(this DeviceManager deviceManager, string sn, ref DeviceModel deviceModel)
		{
			return deviceManager.QueryDeviceModelsBySn(sn, out deviceModel);
		}
	}
}
