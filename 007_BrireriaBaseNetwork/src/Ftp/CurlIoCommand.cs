namespace Brireria.Base.Network.Ftp;

/// <summary>
/// ioctl 回调的命令（curliocmd），值由 libcurl 传入。
/// </summary>
public enum CurlIoCommand
{
}
