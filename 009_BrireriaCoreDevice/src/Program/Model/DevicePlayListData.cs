/*
 * Holds one page of programs; programInfos stays null unless set.
 */
namespace Brireria.Core.Device.Program.Model
{
	/// <summary>
	/// 设备节目列表（一页）
	/// </summary>
	public class DevicePlayListData
	{
		public List<ProgramInfo> programInfos { get; set; }
	}
}
