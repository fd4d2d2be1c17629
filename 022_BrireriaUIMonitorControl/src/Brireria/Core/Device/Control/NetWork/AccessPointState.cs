/*
 * Wi-Fi access point states with fixed integer values. Aliases share values, so parsing
 * "CONNECTED" yields the same value as Connected, 5.
 */
namespace brireria.Core.Device.Control.NetWork
{
	/// <summary>
	/// 设备上一个 Wi-Fi 热点（扫描结果）的连接状态。大写名与 Available 是新版页面使用的名称，
	/// 与同值的旧名指同一状态。
	/// </summary>
	public enum AccessPointState
	{
		Idle = 0,
		UNCONFIGURED = Idle,
		Configured = 1,
		Available = Configured,
		Connecting = 2,
		Authenticating = 3,
		ObtainingIpAddress = 4,
		Connected = 5,
		CONNECTED = Connected,
		AuthenticationFailedPassword = 6,
		AuthenticationFailedOther = 7,
		Disconnected = 8,
		Disconnecting = 9,
	}
}
