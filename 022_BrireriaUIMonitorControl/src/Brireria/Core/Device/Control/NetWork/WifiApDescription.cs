/*
 * Holds a hotspot's name, password and channel. The two-argument constructor sets only the name
 * and password, leaving ChannelId at 0 and Suffix null.
 */
namespace brireria.Core.Device.Control.NetWork
{
	/// <summary>
	/// AP 账号：热点名称、密码与信道。Suffix 为设备回读的名称后缀，设置时原样带回。
	/// </summary>
	public class WifiApDescription
	{
		public WifiApDescription()
		{
		}

		public WifiApDescription(string aliasName, string password)
		{
			AliasName = aliasName;
			Password = password;
		}

		public string AliasName { get; set; }

		public string Password { get; set; }

		public int ChannelId { get; set; }

		public string Suffix { get; set; }
	}
}
