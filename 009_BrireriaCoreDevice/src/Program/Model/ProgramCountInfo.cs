/*
 * Data holder for a device's program counts; each JsonProperty attribute maps a property to its
 * camel-case JSON key when Newtonsoft serialises or reads it.
 */
using Newtonsoft.Json;

namespace Brireria.Core.Device.Program.Model
{
	/// <summary>
	/// 设备节目数量（全部、节目、排期、局部更新）
	/// </summary>
	public class ProgramCountInfo
	{
		[JsonProperty("allCount")]
		public int AllCount { get; set; }

		[JsonProperty("programCount")]
		public int ProgramCount { get; set; }

		[JsonProperty("scheduleCount")]
		public int ScheduleCount { get; set; }

		[JsonProperty("partialUpdateCount")]
		public int PartialUpdateCount { get; set; }
	}
}
