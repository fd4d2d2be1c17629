/*
 * Persisted ordering entry for a group, pairing the group Id with its position; the two-argument
 * constructor sets both in one call.
 */
using DB.DAL.DBModels;
using System.ComponentModel.DataAnnotations;
namespace brireria.Core.Device.DAL.DBModel
{
	public class DeviceGroupIndexEntity : DBBaseEntity
	{
		public DeviceGroupIndexEntity()
		{

		}

		public DeviceGroupIndexEntity(string id, int orderIndex)
		{
			Id = id;
			OrderIndex = orderIndex;
		}

		/// <summary>
		/// 分组Id
		/// </summary>
		[Key]
		public string Id { get; set; }

		/// <summary>
		/// 排序
		/// </summary>
		public int OrderIndex { get; set; }
	}
}
