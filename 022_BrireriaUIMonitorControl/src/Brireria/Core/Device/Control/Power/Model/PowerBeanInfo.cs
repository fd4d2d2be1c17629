/*
 * Pairs a relay index with its label string in the card settings.
 */
namespace Brireria.Core.Device.Control.Power.Model
{
	/// <summary>
	/// 一路继电器的标签
	/// </summary>
	public class PowerBeanInfo
	{
		public int PowerIndex { get; set; }

		public string PowerType { get; set; }
	}
}
