namespace brireria.Core.Device.Control.NetWork
{
	/// <summary>
	/// Wi-Fi 开关：OpenState 1 为打开，其余为关闭
	/// </summary>
	public class WifiEnabledState
	{
		public int OpenState { get; set; }
	}
}
