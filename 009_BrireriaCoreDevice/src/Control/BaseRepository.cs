using brireria.Core.Device.Model.Device;
using brireria.Core.Device.Model.Protocol;
using brireria.Core.Device.Protocol;

namespace brireria.Core.Device.Control
{
	/// <summary>
	/// 设备仓储基类：持有请求所发往的设备
	/// </summary>
	public abstract class BaseRepository
	{
		protected BaseRepository(DeviceModel deviceModel)
		{
			DeviceModel = deviceModel;
		}

		public DeviceModel DeviceModel { get; }

		/// <summary>
		/// GET 网关路径，回应解析为 T 后回调（onResult 可为 null）
		/// </summary>
		protected void SendGet<T>(string path, Action<ResultData<T>> onResult, Dictionary<string, string> parameters = null)
		{
			GatewayProtocol.Instance.GetAsync(CallBack(onResult), DeviceModel, path, parameters);
		}

		/// <summary>
		/// PUT 网关路径，content 为 JSON 正文
		/// </summary>
		protected void SendPut<T>(string path, object content, Action<ResultData<T>> onResult)
		{
			GatewayProtocol.Instance.PutAsync(CallBack(onResult), DeviceModel, path, content: content);
		}

		/// <summary>
		/// POST 网关路径，content 为 JSON 正文
		/// </summary>
		protected void SendPost<T>(string path, object content, Action<ResultData<T>> onResult)
		{
			GatewayProtocol.Instance.PostAsync(CallBack(onResult), DeviceModel, path, content: content);
		}

		private static GatewayProtocolCallBack<T> CallBack<T>(Action<ResultData<T>> onResult)
		{
			return onResult == null ? null : new GatewayProtocolCallBack<T>(onResult);
		}
	}
}
