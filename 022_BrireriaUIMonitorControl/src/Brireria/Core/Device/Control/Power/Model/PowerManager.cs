namespace Brireria.Core.Device.Control.Power.Model
{
	/// <summary>
	/// 多功能卡电源能力集
	/// </summary>
	public class PowerManager
	{
		/// <summary>
		/// 支持多功能卡电源状态
		/// </summary>
		public bool FunctionPower { get; set; }

		/// <summary>
		/// 支持继电器管理（标签）
		/// </summary>
		public bool FunctionPowerManager { get; set; }

		/// <summary>
		/// 支持多功能卡时延
		/// </summary>
		public bool FunctionDelayTime { get; set; }

		/// <summary>
		/// 支持多功能卡校正传感器
		/// </summary>
		public bool FunctionSensorConfig { get; set; }

		/// <summary>
		/// 支持按继电器序号开关
		/// </summary>
		public bool FunctionIndexControl { get; set; }

		/// <summary>
		/// 支持在设备上保存继电器标签名称
		/// </summary>
		public bool RelayPower { get; set; }
	}
}
