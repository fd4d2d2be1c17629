/*
 * Builds keys such as "SN1_0" from sn "SN1" and extension 0; a null sn gives "_0".
 */
namespace brireria.Core.Device.Model.Device
{
	/// <summary>
	/// deviceextension 表主键：设备序列号_扩展类型
	/// </summary>
	public static class DeviceExtensionSnKey
	{
		public static string Build(string sn, int extensionKey)
		{
			return $"{sn}_{extensionKey}";
		}
	}
}
