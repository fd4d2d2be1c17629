/*
 * Declares one check on an address given as a string; how the local subnet is found is left to
 * implementations.
 */
namespace brireria.Core.Device.Discovery
{
	/// <summary>
	/// 判断地址是否在本机网段
	/// </summary>
	public interface ISubnetValidator
	{
		bool IsIpInLocalSubnet(string ipAddress);
	}
}
