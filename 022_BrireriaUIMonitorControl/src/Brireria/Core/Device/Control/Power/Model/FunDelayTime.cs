namespace Brireria.Core.Device.Control.Power.Model
{
	/// <summary>
	/// 多功能卡上电延时，1–255 秒
	/// </summary>
	public class FunDelayTime
	{
		public int DelayTime { get; set; }
	}
}
