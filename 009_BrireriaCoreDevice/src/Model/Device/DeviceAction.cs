namespace brireria.Core.Device.Model.Device
{
	/// <summary>
	/// 设备当前正在进行的动作（重启、升级等），Unknown / normal 表示没有
	/// </summary>
	public enum DeviceAction
	{
		Unknown = 0,
		normal,
		ConfigClient,
		Reboot,
		Upgrade,
		None = normal,
		Restart = Reboot,
	}
}
