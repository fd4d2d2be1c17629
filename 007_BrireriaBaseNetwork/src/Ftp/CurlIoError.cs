namespace Brireria.Base.Network.Ftp;

/// <summary>
/// ioctl 回调的返回值（curlioerr）。
/// </summary>
public enum CurlIoError
{
}
