/*
 * The converter writes names in camel case, so Program serializes as "program" and Builtin as
 * "builtin"; All has value 0.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;

namespace Brireria.Core.Device.Program.Model
{
	/// <summary>
	/// 设备节目类型；JSON 中为小驼峰名称，如 "partialUpdate"
	/// </summary>
	[JsonConverter(typeof(StringEnumConverter), typeof(CamelCaseNamingStrategy))]
	public enum DeviceProgramType
	{
		All,
		Program,
		Schedule,
		PartialUpdate,
		Builtin,
	}
}
