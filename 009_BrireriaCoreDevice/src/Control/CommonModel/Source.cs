/*
 * Json.NET reads and writes these as the lowercase names, e.g. "ntp", through StringEnumConverter.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace brireria.Core.Device.Control.CommonModel
{
	/// <summary>
	/// 校时时间源标识：gps、lora、ntp
	/// </summary>
	[JsonConverter(typeof(StringEnumConverter))]
	public enum Source
	{
		gps,
		lora,
		ntp,
	}
}
