/*
 * Reply of CheckResolutionStatus; side has no initializer and stays null when the reply omits it.
 */
namespace Brireria.Core.Device.Control.ScreenConfig.Model
{
	/// <summary>
	/// 屏幕分辨率与输出分辨率的适配检查结果：status 3-7 见配屏下发
	/// </summary>
	public class ResolutionCheckStatus
	{
		public int status { get; set; }

		public ResolutionCheckSide side { get; set; }
	}
}
