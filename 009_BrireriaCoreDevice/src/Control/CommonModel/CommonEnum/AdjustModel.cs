/*
 * StringEnumConverter makes Json.NET write these as their names, such as "TIMING", not as numbers.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace brireria.Core.Device.Control.CommonModel.CommonEnum
{
	/// <summary>
	/// 调节方式：手动、定时
	/// </summary>
	[JsonConverter(typeof(StringEnumConverter))]
	public enum AdjustModel
	{
		MANUALLY,
		TIMING,
	}
}
