namespace Brireria.Core.Device.Control.TimeManager.Model
{
	/// <summary>
	/// Lora 节点类型
	/// </summary>
	public enum ModeType
	{
		/// <summary>子模式</summary>
		Client = 0,
		/// <summary>网关</summary>
		Server = 1,
	}
}
