/*
 * Null fields are left out of the count query entirely.
 */
namespace Brireria.Core.Device.Program.Model
{
	/// <summary>
	/// 节目数量查询条件：来源列表（如 "0,1,3"）与关键字
	/// </summary>
	public class DeviceProgramCountRequest
	{
		public string SourceList { get; set; }

		public string CompleteKeyword { get; set; }
	}
}
