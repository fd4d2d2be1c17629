/*
 * Uses two transports: GatewayProtocol for device requests and HttpsProtocol for cloud requests.
 * Cloud calls block on their task through Wait, then ToResult folds the HTTP status into a
 * ResultData, so callers get the same result type from either path.
 */
using brireria.Core.Device.Control;
using brireria.Core.Device.Model.Constant;
using brireria.Core.Device.Model.Device;
using brireria.Core.Device.Model.Protocol;
using brireria.Core.Device.Protocol;
using Brireria.Base.Network.Http.Interface;
using Brireria.Core.Device.Control.ServerConfig.Model;
using Newtonsoft.Json.Linq;

namespace Brireria.Core.Device.Control.ServerConfig
{
	/// <summary>
	/// 绑定状态与绑定下发发往设备网关；token、播放器名、播放器标识直接请求云服务器 baseUrl，token 放在 token 头
	/// </summary>
	public class ServerConfigRepository : BaseRepository, IServerConfigRepository
	{
		private const string CalranoPath = "/terminal/core/v1/server/calrano";
		private const string CarePath = "/terminal/core/v1/server/care";

		public ServerConfigRepository(DeviceModel deviceModel) : base(deviceModel)
		{
		}

		public ResultData<CalranoConfigModel> GetBindStatus() => GatewayProtocol.Instance.Get<CalranoConfigModel>(DeviceModel, CalranoPath);

		public ResultData<CareConfigInfo> GetCareBindStatus() => GatewayProtocol.Instance.Get<CareConfigInfo>(DeviceModel, CarePath);

		public void BindCareServer(CareBindRequest request, Action<ResultData<CareBindResponse>> onResult) => SendPut(CarePath, request, onResult);

		public ResultData<MessData.PlayerListData> BindServer(MessData messData)
		{
			return GatewayProtocol.Instance.Post<MessData.PlayerListData>(DeviceModel, CalranoPath + "/bind", content: messData);
		}

		public ResultData<string> GetPlayerToken(string baseUrl, GetPlayerInfo info)
		{
			// TrimEnd drops trailing slashes from baseUrl, so a base ending in / still yields one
			// slash before v1; no headers are sent, and info is the body.
			var response = Wait(HttpsProtocol.Instance.PostAsyncTask<JObject>(baseUrl.TrimEnd('/') + "/v1/player/token", null, info));
			// This is checked before ToResult, so a 401 comes back as RequestFail_PwdFail (-1003)
			// rather than as the raw 401.
			if (response.Code == 401)
			{
				return ResultData<string>.Error(IServerConfigRepository.RequestFail_PwdFail, response.Message?.ToString());
			}
			// The token is read from the token key of the JSON reply; if that key or Data itself
			// is missing, the result is a successful null token.
			return ToResult(response, (string)response.Data?["token"]);
		}

		public ResultData<StandardStatus> GetPlayerExist(string baseUrl, string playerName, string token)
		{
			// The player name goes in the name query parameter and the token in the token header.
			var response = Wait(HttpsProtocol.Instance.GetAsyncTask<StandardStatus>(baseUrl.TrimEnd('/') + "/v1/player/exist", TokenHeader(token),
				new Dictionary<string, string> { ["name"] = playerName }));
			return ToResult(response, response.Data);
		}

		public ResultData<PlayerIdentifierList> GetPlayerIdentifierList(string baseUrl, string token, int count)
		{
			var response = Wait(HttpsProtocol.Instance.GetAsyncTask<PlayerIdentifierList>(baseUrl.TrimEnd('/') + "/v1/player/identifier", TokenHeader(token),
				new Dictionary<string, string> { ["count"] = count.ToString() }));
			return ToResult(response, response.Data);
		}

		/// <summary>
		/// A null token becomes an empty header value rather than a null entry.
		/// </summary>
		private static Dictionary<string, string> TokenHeader(string token) => new Dictionary<string, string> { ["token"] = token ?? "" };

		/// <summary>
		/// Blocks the calling thread until the HTTP task completes, then returns its response.
		/// </summary>
		private static HttpResponseData<T> Wait<T>(Task<HttpResponseData<T>> task) => Task.Run(() => task).GetAwaiter().GetResult();

		/// <summary>
		/// 2xx 为成功；没有回应时为网络错误码，其余为 HTTP 状态码
		/// </summary>
		private static ResultData<T> ToResult<TResponse, T>(HttpResponseData<TResponse> response, T data)
		{
			// Example: a 204 returns Success with data, while a 404 or 500 falls through to Error
			// carrying that code.
			if (response.Code >= 200 && response.Code < 300)
			{
				return ResultData<T>.Success(data);
			}
			// Both transport-failure codes collapse into one network error code, so callers can
			// tell a lost connection from a server reply by that value.
			var code = response.Code is IHttpClient.HttpExceptionCode or IHttpClient.TaskCanceledExceptionCode
				? (int)ErrorCode.SDK_LOGIN_FAIL_NETWORK_ERROR
				: response.Code;
			return ResultData<T>.Error(code, response.Message?.ToString());
		}
	}
}
