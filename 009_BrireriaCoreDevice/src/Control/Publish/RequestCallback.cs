using brireria.Core.Device.Model.Protocol;

namespace brireria.Core.Device.Control.Publish
{
	/// <summary>
	/// 任务结束回调：Code 为 0 表示成功，否则 Message 为失败原因
	/// </summary>
	public delegate void RequestCallback(ResultData<string> result);
}
