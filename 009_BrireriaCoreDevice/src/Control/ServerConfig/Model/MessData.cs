/*
 * BindServer posts this shape to the device and gets back the nested PlayerListData. No property
 * here carries a JsonProperty attribute, so the lowercase property names serve as keys. playerList
 * starts as an empty list, while data starts null.
 */
namespace Brireria.Core.Device.Control.ServerConfig.Model
{
	/// <summary>
	/// 下发给设备的云服务器绑定信息：服务器地址、账号与播放器列表
	/// </summary>
	public class MessData
	{
		public string baseUrl { get; set; }

		public string username { get; set; }

		public string password { get; set; }

		public PlayerListData data { get; set; }

		public class PlayerListData
		{
			public string token { get; set; }

			public List<PlayerData> playerList { get; set; } = new List<PlayerData>();
		}

		public class PlayerData
		{
			public string identifier { get; set; }

			public bool isUsed { get; set; }

			public string name { get; set; }

			public string playerIdentifier { get; set; }
		}
	}
}
