namespace Brireria.Base.Network.Ftp;

/// <summary>
/// 调试回调的信息类型（curl_infotype），值由 libcurl 传入。
/// </summary>
public enum CurlInfoType
{
}
