/*
 * One node of a device group tree, linked to its parent through Pid and typed by GroupType.
 * Devices refer to a group through DeviceModel.DeviceGroupId, whose default is "Root".
 */
namespace brireria.Core.Device.Model.Device
{
	/// <summary>
	/// 设备分组
	/// </summary>
	public class DeviceGroupModel
	{
		public string Id { get; set; }

		/// <summary>
		/// 所属分组Id
		/// </summary>
		public string Pid { get; set; }

		public string Name { get; set; }

		public int Level { get; set; }

		public bool Expand { get; set; }

		public int OrderIndex { get; set; }

		public GroupType GroupType { get; set; }
	}
}
