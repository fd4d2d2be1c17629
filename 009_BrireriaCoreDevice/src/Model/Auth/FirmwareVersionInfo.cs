/*
 * Maps the version reply, which DeviceManager stores as DeviceModel.Version and which is one of
 * IsSupport's two conditions.
 */
using Newtonsoft.Json;

namespace brireria.Core.Device.Model.Auth
{
	/// <summary>
	/// 设备版本信息（GET /terminal/core/v1/version）
	/// </summary>
	public class FirmwareVersionInfo
	{
		[JsonProperty("systemVersion")]
		public string SystemVersion { get; set; }

		[JsonProperty("systemVersionName")]
		public string SystemVersionName { get; set; }

		[JsonProperty("sn")]
		public string Sn { get; set; }

		[JsonProperty("terminalMainVersion")]
		public string TerminalMainVersion { get; set; }

		/// <summary>
		/// 设备支持的区域；为 null 时不做区域检查
		/// </summary>
		[JsonProperty("supportRegion")]
		public List<SupportRegionItem> SupportRegion { get; set; }

		/// <summary>
		/// Nested, so each region arrives as an object with a region key rather than a bare string.
		/// </summary>
		public class SupportRegionItem
		{
			[JsonProperty("region")]
			public string Region { get; set; }
		}
	}
}
