/*
 * Part of ResolutionCheckStatus; neither list has an initializer, so an omitted key leaves null.
 */
namespace Brireria.Core.Device.Control.ScreenConfig.Model
{
	/// <summary>
	/// 超出限制的宽、高（各两个值）
	/// </summary>
	public class ResolutionCheckSide
	{
		public List<int> width { get; set; }

		public List<int> height { get; set; }
	}
}
