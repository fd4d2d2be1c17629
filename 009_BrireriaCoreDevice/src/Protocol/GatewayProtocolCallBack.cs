using brireria.Core.Device.Model.Protocol;

namespace brireria.Core.Device.Protocol
{
	/// <summary>
	/// 网关请求完成回调
	/// </summary>
	public delegate void GatewayProtocolCallBack<T>(ResultData<T> result);
}
