namespace brireria.Core.Device.Control.Auth
{
	/// <summary>
	/// 设备版本过低
	/// </summary>
	public class LowVersion : ConnectResult
	{
	}
}
