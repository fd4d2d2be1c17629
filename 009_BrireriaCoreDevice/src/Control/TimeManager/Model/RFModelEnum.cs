namespace Brireria.Core.Device.Control.TimeManager.Model
{
	/// <summary>
	/// 射频终端类型（RFModel 枚举；RFModel.cs 已为射频配置类所用）
	/// </summary>
	public enum RFModel
	{
		/// <summary>网关（主）</summary>
		Master = 0,
		/// <summary>子终端（从）</summary>
		Slave = 1,
	}
}
