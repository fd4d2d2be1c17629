/*
 * Holds one float volume ratio, sent and received by the volume calls.
 */
namespace brireria.Core.Device.Control.PlayControl.Model
{
	/// <summary>
	/// 音量，百分比 0–100
	/// </summary>
	public class VolumeValue
	{
		public float Ratio { get; set; }
	}
}
