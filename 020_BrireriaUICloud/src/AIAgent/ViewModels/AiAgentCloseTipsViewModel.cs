/*
 * View model for the tip shown when closing the AI agent. Each load resets the status to Query and
 * asks the cloud service whether a task is queued. If one is, the status becomes WaitAgent.
 * Otherwise it becomes None and the close callback runs. CancelWaitAgicTask lets the user end the
 * queued task.
 */
using Brireria.BLL.Cloud.Login.Services;

namespace Brireria.UI.Cloud.AIAgent.ViewModels;

/// <summary>
/// AI 智能体关闭时的提示窗口 ViewModel
/// </summary>
public class AiAgentCloseTipsViewModel : Base.Uitls.Models.LifecycleViewModelBase
{
    private readonly Action _onCloseAction;

    // 正在查询等待任务状态
    private static readonly string UserWaitAgentTaskStatusQuery = "Query";

    // 没有后端任务
    private static readonly string UserWaitAgentTaskStatusNone = "None";

    // 后端有等待任务
    private static readonly string UserWaitAgentTaskStatusWaitAgent = "WaitAgent";

    private string _currentUserWaitAgentTaskStatus = UserWaitAgentTaskStatusQuery;

    public string CurrentUserWaitAgentTaskStatus
    {
        get => _currentUserWaitAgentTaskStatus;
        set => SetProperty(ref _currentUserWaitAgentTaskStatus, value);
    }

    public AiAgentCloseTipsViewModel(Action onCloseAction)
    {
        _onCloseAction = onCloseAction;
    }

    /// <summary>
    /// The query is started without being awaited, so OnLoaded returns before the status changes.
    /// </summary>
    public override async void OnLoaded()
    {
        base.OnLoaded();

        // Reset query status first so each page entry starts from the same state.
        CurrentUserWaitAgentTaskStatus = UserWaitAgentTaskStatusQuery;

        // Query latest wait-agent status on every page entry.
        QueryWaitAigcStatus();
    }

    private async Task QueryWaitAigcStatus()
    {
        var aiAgentService = new CloudAiAgentService();
        var status = await aiAgentService.QueryAigcWaitStatus();

        // 后端有等待任务
        if (status?.HasQueuedTask == true)
        {
            // A null status from the service is treated as no queued task.
            CurrentUserWaitAgentTaskStatus = UserWaitAgentTaskStatusWaitAgent;
            return;
        }

        // 没有等待任务的话，直接退出
        CurrentUserWaitAgentTaskStatus = UserWaitAgentTaskStatusNone;
        // Runs only on the no-task path, including when the service returned null.
        _onCloseAction?.Invoke();
    }

    /// <summary>
    /// 点击 “结束任务，退出聊天”
    /// </summary>
    public async Task CancelWaitAgicTask()
    {
        // This only sends the cancel request. It neither changes the status nor closes anything.
        var aiAgentService = new CloudAiAgentService();
        await aiAgentService.CancelWaitAgicTask();
    }
}
