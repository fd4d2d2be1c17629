using Brireria.Core.TaskCenter;

namespace brireria.Core.Device.Control.Publish
{
	/// <summary>
	/// 任务进度回调：任务状态与进度（0-100）
	/// </summary>
	public delegate void ProgressCallback(CustomTaskStatus status, double progress);
}
