namespace Brireria.Base.Network.Http.Interface;

/// <summary>
/// 请求完成回调。
/// </summary>
public delegate void HttpResponseCallback<T>(HttpResponseData<T> response);
