/*
 * Persisted record of a server address tied to a device, holding its creation time and service
 * type. The parameterless constructor leaves every property at its default. The other constructor
 * fills all four values in one call, defaulting the service type to Service and leaving the device
 * serial number null when none is given.
 */
using DB.DAL.DBModels;
using Newtonsoft.Json;
using Brireria.Core.Device.Model.Device;
using System.ComponentModel.DataAnnotations;
namespace brireria.Core.Device.DAL.DBModel
{
	public class CustomServerEntity : DBBaseEntity
	{
		[Key]
		public int Id { get; set; }

		/// <summary>
		/// 服务器地址
		/// </summary>
		[JsonProperty("address")]
		public string? Address { get; set; }

		/// <summary>
		/// 创建时间
		/// </summary>
		public DateTime CreatedTime { get; set; }
		/// <summary>
		/// 服务器类型
		/// </summary>
		public NTPServiceType ServiceType { get; set; }

		/// <summary>
		/// 设备序列号
		/// </summary>
		public string? DeviceSN { get; set; }

		public CustomServerEntity()
		{
		}

		public CustomServerEntity(string address, DateTime time, string? deviceSn = null, NTPServiceType serviceType = NTPServiceType.Service)
		{
			Address = address;
			CreatedTime = time;
			ServiceType = serviceType;
			DeviceSN = deviceSn;
		}
	}
}
