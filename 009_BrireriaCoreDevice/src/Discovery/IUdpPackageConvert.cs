/*
 * Builds a probe packet, optionally from a slice of a buffer, and parses a received packet into a
 * string.
 */
namespace brireria.Core.Device.Discovery
{
	/// <summary>
	/// 局域网探测报文打包/解析
	/// </summary>
	public interface IUdpPackageConvert
	{
		byte[] OnCreatePackage(byte[] buffer = null, int offset = 0, int count = 0);

		string OnParsePackage(byte[] buffer);
	}
}
