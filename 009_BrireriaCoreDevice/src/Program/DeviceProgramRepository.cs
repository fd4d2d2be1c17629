/*
 * Issues the program and media requests for one DeviceModel, mapping each operation to a fixed
 * gateway path. The callback methods go through the base repository's SendGet and SendPost helpers
 * and hand their result to onResult. GetPlayState instead returns the task from GatewayProtocol
 * directly.
 */
using brireria.Core.Device.Control;
using brireria.Core.Device.Model.Device;
using brireria.Core.Device.Model.Protocol;
using brireria.Core.Device.Model.Publish;
using brireria.Core.Device.Protocol;
using Brireria.Core.Device.Program.Model;

namespace Brireria.Core.Device.Program
{
	public class DeviceProgramRepository : BaseRepository, IDeviceProgramRepository
	{
		public DeviceProgramRepository(DeviceModel deviceModel) : base(deviceModel)
		{
		}

		/// <summary>
		/// paramInfo 作为查询参数（page、pageSize、sourceList、sortType、sortOrder 等）
		/// </summary>
		public void GetDeviceProgramList(Action<ResultData<DevicePlayListData>> onResult, Dictionary<string, string> paramInfo)
		{
			SendGet("/terminal/core/v1/program/list", onResult, paramInfo);
		}

		/// <summary>
		/// 只带上有值的条件
		/// </summary>
		public void GetDeviceProgramCounts(Action<ResultData<ProgramCountInfo>> onResult, DeviceProgramCountRequest request)
		{
			// request may be null, in which case the null-conditional checks send no parameters.
			// An empty string is still sent, because only null values are skipped.
			var parameters = new Dictionary<string, string>();
			if (request?.SourceList != null)
			{
				parameters["sourceList"] = request.SourceList;
			}
			if (request?.CompleteKeyword != null)
			{
				parameters["completeKeyword"] = request.CompleteKeyword;
			}
			SendGet("/terminal/core/v1/program/count", onResult, parameters);
		}

		public void Delete(SolutionListData solutionListData, Action<ResultData<object>> onResult)
		{
			SendPost("/terminal/core/v1/program/delete", solutionListData, onResult);
		}

		public void DeleteAllMedia(Action<ResultData<object>> onResult)
		{
			// Passes null as the body, so the path alone selects the delete-all operation.
			SendPost("/terminal/core/v1/media/delete/all", null, onResult);
		}

		/// <summary>
		/// 删除设备本地的图片和视频，节目中用到的保留
		/// </summary>
		public void DeleteAllMediaNotContainPlay(Action<ResultData<object>> onResult)
		{
			SendPost("/terminal/core/v1/media/delete/unused", null, onResult);
		}

		public Task<ResultData<ProgramInfo>> GetPlayState()
		{
			// Bypasses the base helpers and uses the GatewayProtocol singleton, so the caller
			// awaits a Task instead of receiving a callback.
			return GatewayProtocol.Instance.GetTask<ProgramInfo>(DeviceModel, "/terminal/core/v1/program/play/state");
		}
	}
}
