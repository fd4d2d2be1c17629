namespace Brireria.Core.Device.Control.Tools.Model
{
	/// <summary>
	/// 已安装软件是否在运行
	/// </summary>
	public enum SoftwareStatus
	{
		NotRunning,
		Running,
	}
}
