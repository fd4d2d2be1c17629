/*
 * Modal prompt shown before the AI agent closes. Its view model receives CloseAgent as a callback,
 * so the view model's own close and the end-task button share one path: close this prompt, then
 * run the caller's onCloseAgent. The continue button only closes the prompt and leaves the agent
 * open.
 */
using System.Windows;
using Brireria.UI.Cloud.AIAgent.ViewModels;
using Brireria.UI.Common.Component.Lifecycle;

namespace Brireria.UI.Cloud.AIAgent
{
    /// <summary>
    /// 关闭 AI 智能体前的提示：查询后端排队任务，无任务直接关闭智能体，有任务时可结束任务并退出或继续等待
    /// </summary>
    public partial class AiAgentCloseTipsWindow : LifecycleWindow
    {
        private readonly AiAgentCloseTipsViewModel _viewModel;
        private readonly Action _onCloseAgent;

        private AiAgentCloseTipsWindow(Action onCloseAgent)
        {
            InitializeComponent();
            _onCloseAgent = onCloseAgent;
            _viewModel = new AiAgentCloseTipsViewModel(CloseAgent);
            DataContext = _viewModel;
        }

        public static void ShowTips(Window owner, Action onCloseAgent)
        {
            // ShowDialog blocks until the prompt closes, so the caller resumes only after the user
            // has chosen.
            new AiAgentCloseTipsWindow(onCloseAgent) { Owner = owner }.ShowDialog();
        }

        private void CloseAgent()
        {
            // Closing the prompt first means onCloseAgent, which in AiAgentWindow calls Close on
            // the owner, runs after this modal dialog is gone.
            Close();
            _onCloseAgent?.Invoke();
        }

        private void ContinueButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// 结束任务，退出聊天
        /// </summary>
        private async void EndTaskButton_Click(object sender, RoutedEventArgs e)
        {
            // CloseAgent runs only after the cancel call completes; if the cancel call throws, the
            // agent is not closed.
            await _viewModel.CancelWaitAgicTask();
            CloseAgent();
        }
    }
}
