/*
 * Body and reply of the mode calls, holding the AdjustModel enum from the shared CommonEnum
 * namespace.
 */
using brireria.Core.Device.Control.CommonModel.CommonEnum;
using Newtonsoft.Json;

namespace brireria.Core.Device.Control.ScreenStatus.Model
{
	/// <summary>
	/// 屏幕状态的调节方式（手动 / 定时）
	/// </summary>
	public class ScreenStatusMode
	{
		[JsonProperty("adjustModel")]
		public AdjustModel AdjustModel { get; set; }
	}
}
