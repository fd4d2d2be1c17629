/*
 * Splits server binding into device-side calls and direct cloud-server calls on baseUrl. All of
 * them return a ResultData synchronously except BindCareServer, which reports through a callback.
 * The player-name and identifier queries need a token, which GetPlayerToken supplies.
 */
using brireria.Core.Device.Model.Protocol;
using Brireria.Core.Device.Control.ServerConfig.Model;

namespace Brireria.Core.Device.Control.ServerConfig
{
	/// <summary>
	/// 云服务器绑定：设备的绑定状态与绑定下发，以及向云服务器（baseUrl）取 token、查播放器名、取播放器标识
	/// </summary>
	public interface IServerConfigRepository
	{
		/// <summary>
		/// 云服务器状态码：成功
		/// </summary>
		const int RequestOk = 0;

		/// <summary>
		/// 云服务器状态码：播放器名称已存在
		/// </summary>
		const int RequestFail_PlayerNameExsit = 1;

		/// <summary>
		/// 取 token 时用户名或密码错误（云服务器回 401）
		/// </summary>
		const int RequestFail_PwdFail = -1003;

		ResultData<CalranoConfigModel> GetBindStatus();

		ResultData<CareConfigInfo> GetCareBindStatus();

		void BindCareServer(CareBindRequest request, Action<ResultData<CareBindResponse>> onResult);

		ResultData<string> GetPlayerToken(string baseUrl, GetPlayerInfo info);

		ResultData<StandardStatus> GetPlayerExist(string baseUrl, string playerName, string token);

		ResultData<PlayerIdentifierList> GetPlayerIdentifierList(string baseUrl, string token, int count);

		ResultData<MessData.PlayerListData> BindServer(MessData messData);
	}
}
