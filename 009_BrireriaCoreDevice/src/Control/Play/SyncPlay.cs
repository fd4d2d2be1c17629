namespace brireria.Core.Device.Control.Play
{
	/// <summary>
	/// 同步播放是否开启
	/// </summary>
	public class SyncPlay
	{
		public bool enable { get; set; }
	}
}
