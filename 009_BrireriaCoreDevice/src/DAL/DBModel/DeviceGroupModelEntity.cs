using DB.DAL.DBModels;
using brireria.Core.Device.Model.Device;
using System.ComponentModel.DataAnnotations;

namespace brireria.Core.Device.DAL.DBModel
{
	public class DeviceGroupModelEntity : DBBaseEntity
	{
		/// <summary>
		/// 分组Id
		/// </summary>
		[Key]
		public string Id { get; set; }

		/// <summary>
		/// 所属分组Id
		/// </summary>
		public string? Pid { get; set; }


		/// <summary>
		/// 分组名称
		/// </summary>
		public string? Name { get; set; }

		/// <summary>
		/// 层级
		/// </summary>
		public int Level { get; set; }

		/// <summary>
		/// 是否展开
		/// </summary>
		public bool Expand { get; set; }

		/// <summary>
		/// 排序
		/// </summary>
		public int OrderIndex { get; set; }


		public GroupType GroupType { get; set; }

		public DeviceGroupModelEntity()
		{
			// Id is always null at this point, so every new instance gets a fresh GUID. An Id
			// assigned afterwards by a caller or loader replaces it.
			if (string.IsNullOrEmpty(Id))
			{
				Id = Guid.NewGuid().ToString();
			}
		}
	}
}
