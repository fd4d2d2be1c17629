namespace brireria.Core.Device.Control.NetWork
{
	/// <summary>
	/// AP 发射功率模式：0 普通，1 JIS
	/// </summary>
	public class ApPowerInfo
	{
		public ApPowerInfo()
		{
		}

		public ApPowerInfo(int value)
		{
			this.value = value;
		}

		public int value { get; set; }
	}
}
