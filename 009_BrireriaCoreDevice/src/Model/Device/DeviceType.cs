/*
 * Members after CommonDevice take consecutive implicit values, so inserting one shifts the values
 * of all that follow.
 */
namespace brireria.Core.Device.Model.Device
{
	/// <summary>
	/// 设备类型。局域网搜索到的设备（终端）为 CommonDevice；Terminal、Nvr、迅屏 是它在各处的别称，取相同的值。
	/// </summary>
	public enum DeviceType
	{
		/// <summary>局域网搜索到的设备（终端）</summary>
		CommonDevice = 0,
		VirtualDevice,
		Cloud,
		DigitalWhiteboard,
		Box,
		SumagereceiveCard,
		Cabot,
		BDR,
		/// <summary>鸿蒙前屏：SSH 由能力集给出</summary>
		鸿蒙前屏,

		/// <summary>
		/// These aliases share 0, so a switch cannot have separate cases for them.
		/// </summary>
		Terminal = CommonDevice,
		Nvr = CommonDevice,
		迅屏 = CommonDevice,
	}
}
