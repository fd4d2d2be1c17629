/*
 * Wraps a list of storages; the list stays null until assigned.
 */
namespace brireria.Core.Device.Control.PlayControl.Model
{
	/// <summary>
	/// 设备存储信息
	/// </summary>
	public class StorageJson
	{
		public List<StorageInfo> StorageInfos { get; set; }
	}
}
