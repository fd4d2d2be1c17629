/*
 * Lower-case names mirror the JSON keys name and identifier directly.
 */
namespace brireria.Core.Device.Model.Publish
{
	/// <summary>
	/// 设备上的一个节目方案（名称与标识）
	/// </summary>
	public class SolutionData
	{
		public string name { get; set; }

		public string identifier { get; set; }
	}
}
