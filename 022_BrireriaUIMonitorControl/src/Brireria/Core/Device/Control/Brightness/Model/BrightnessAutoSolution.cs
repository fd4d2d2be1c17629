/*
 * GET and PUT body for the auto-brightness table; SegmentList starts empty rather than null.
 */
namespace brireria.Core.Device.Control.Brightness.Model
{
	/// <summary>
	/// 按环境亮度（传感器）自动调节亮度的映射表
	/// </summary>
	public class BrightnessAutoSolution
	{
		public List<BrightnessSegment> SegmentList { get; set; } = new List<BrightnessSegment>();
	}
}
