namespace Brireria.Core.Device.Model.Upgrade
{
	/// <summary>
	/// 设备的 OTA 升级状态（调用方未读取其中的项）
	/// </summary>
	public class OtaUpgradeState
	{
	}
}
