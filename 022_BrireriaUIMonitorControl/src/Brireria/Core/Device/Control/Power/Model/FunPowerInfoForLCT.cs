/*
 * Body sent by SetFunPowerLable, grouping the label and sensor settings of each card; the list
 * starts empty.
 */
namespace Brireria.Core.Device.Control.Power.Model
{
	/// <summary>
	/// 各多功能卡的继电器标签与传感器类型设置（设置多功能卡时的正文）
	/// </summary>
	public class FunPowerInfoForLCT
	{
		public List<FunPowerDataForLCT> FunCardList { get; set; } = new List<FunPowerDataForLCT>();
	}
}
