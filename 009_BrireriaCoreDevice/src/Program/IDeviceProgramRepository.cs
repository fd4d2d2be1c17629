/*
 * Contract for program list, count, deletion and play-state queries. Every member except
 * GetPlayState reports its result through a callback parameter.
 */
using brireria.Core.Device.Model.Protocol;
using brireria.Core.Device.Model.Publish;
using Brireria.Core.Device.Program.Model;

namespace Brireria.Core.Device.Program
{
	/// <summary>
	/// 设备上的节目：列表、数量、删除、播放状态
	/// </summary>
	public interface IDeviceProgramRepository
	{
		void GetDeviceProgramList(Action<ResultData<DevicePlayListData>> onResult, Dictionary<string, string> paramInfo);

		void GetDeviceProgramCounts(Action<ResultData<ProgramCountInfo>> onResult, DeviceProgramCountRequest request);

		void Delete(SolutionListData solutionListData, Action<ResultData<object>> onResult);

		void DeleteAllMedia(Action<ResultData<object>> onResult);

		void DeleteAllMediaNotContainPlay(Action<ResultData<object>> onResult);

		/// <summary>
		/// The only awaitable member; callers await its result instead of passing a callback.
		/// </summary>
		Task<ResultData<ProgramInfo>> GetPlayState();
	}
}
