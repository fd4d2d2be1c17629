/*
 * Window hosting the cloud agent page in a WebView2 that uses the warm-up service's shared
 * environment. On load it attaches the message handler, resolves the server node and navigates to
 * the page. Each page message goes through AiAgentWebBridge, and the reply is posted back.
 * Reference data lives on the bridge and can be replaced when the window is reused, then pushed to
 * the page unasked. Closing is cancelled once and routed through AiAgentCloseTipsWindow, whose
 * callback allows the second close, which disposes the WebView2.
 */
using System.ComponentModel;
using System.Windows;
using Brireria.Base.Log;
using Brireria.Base.Utils.Helper;
using Brireria.UI.Cloud.AIAgent.ViewModels;
using Brireria.UI.Common.Component.Lifecycle;
using Brireria.UI.Common.Enum;
using Brireria.UI.Common.View;
using Microsoft.Web.WebView2.Core;

namespace Brireria.UI.Cloud.AIAgent
{
    /// <summary>
    /// AI 智能体窗口：WebView2 承载云端智能体页面，经消息桥处理页面的请求（余额、节点、参考图、添加到画布、埋点…）。
    /// 关闭时先查询后端是否有排队中的 AI 任务，有则提示。
    /// </summary>
    public partial class AiAgentWindow : LifecycleWindow
    {
        /// <summary>
        /// Shared with the bridge, and also bound as DataContext for the window.
        /// </summary>
        private readonly AiAgentViewModel _viewModel = new AiAgentViewModel();
        private readonly AiAgentWebBridge _bridge;
        /// <summary>
        /// False until the close prompt approves; the first Closing is cancelled, and the one after
        /// approval proceeds.
        /// </summary>
        private bool _canClose;

        public AiAgentWindow(int width, int height, string referenceImagePath, Action<string, string, bool> onAddToCanvas, string programName)
        {
            InitializeComponent();
            _viewModel.WindowOwner = this;
            DataContext = _viewModel;
            // Setting OnClose to Close means a close command from the page still passes through
            // the prompt in OnClosing.
            _bridge = new AiAgentWebBridge(_viewModel)
            {
                OnNeedUpgradeVersion = () => _viewModel.OnNeedUpgradeVersion(this),
                OnOpenAiSetting = () => _viewModel.AiSettingCommand.Execute(null),
                OnClose = Close
            };
            // Fills the bridge state before load, so the first getReferenceContext request already
            // sees it.
            SetReferenceContext(width, height, referenceImagePath, onAddToCanvas, programName);
        }

        private void SetReferenceContext(int width, int height, string referenceImagePath, Action<string, string, bool> onAddToCanvas, string programName)
        {
            _bridge.Width = width;
            _bridge.Height = height;
            _bridge.ReferenceImagePath = referenceImagePath;
            _bridge.OnAddToCanvas = onAddToCanvas;
            _bridge.ProgramName = programName;
        }

        /// <summary>
        /// 复用已打开的窗口：换成新的画布大小、参考图与回调，并把新的参考上下文推给页面
        /// </summary>
        public async Task ApplyReferenceContextAsync(int width, int height, string referenceImagePath, Action<string, string, bool> onAddToCanvas, string programName)
        {
            // The bridge state is replaced first, so both this push and later page requests use
            // the new values.
            SetReferenceContext(width, height, referenceImagePath, onAddToCanvas, programName);
            var data = await _bridge.BuildReferenceContextAsync();
            // Posted under the command name the page uses to request it, without a requestId;
            // nothing is sent if the WebView2 core does not exist yet.
            AgentWebView.CoreWebView2?.PostWebMessageAsString(iJsonConvert.SerializeObject(new WebResponseMessage
            {
                IsSuccess = true,
                Command = AiAgentWebBridge.CommandGetReferenceContext,
                Data = data
            }));
        }

        /// <summary>
        /// 复用时重新显示并激活窗口（最小化时还原）
        /// </summary>
        public void ShowForReuse()
        {
            // Show alone does not restore a minimized window, so the state is reset first.
            if (WindowState == WindowState.Minimized)
            {
                WindowState = WindowState.Normal;
            }

            Show();
            Activate();
        }

        private async void AiAgentWindow_OnLoaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // Using the shared environment lets this control reuse the user data folder and
                // cache that the warm-up filled.
                await AgentWebView.EnsureCoreWebView2Async(await AiAgentWebViewWarmupService.GetEnvironmentAsync());
                // Attached before navigation so that no message from the first page load is
                // missed.
                AgentWebView.CoreWebView2.WebMessageReceived += CoreWebView2_WebMessageReceived;
                var node = await _viewModel.GetCurrentNode();
                // A null node is reported to the user as not logged in and leaves the page
                // unloaded.
                if (node == null)
                {
                    ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Cloud_user_not_login"), ResultType.Failed, 3);
                    return;
                }

                AgentWebView.CoreWebView2.Navigate(AiAgentWebViewWarmupService.BuildAgentUrl(node));
            }
            catch (Exception ex)
            {
                NLogHelper.LogError(LogModuleType.AiAgent, "AI agent WebView2 init error", ex);
            }
        }

        private async void CoreWebView2_WebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            string message;
            try
            {
                // TryGetWebMessageAsString throws ArgumentException when the page posted a
                // non-string value, so the raw JSON text is passed to the bridge instead.
                message = e.TryGetWebMessageAsString();
            }
            catch (ArgumentException)
            {
                message = e.WebMessageAsJson;
            }

            // The handler is async void, so several requests can be in flight at once; replies may
            // arrive out of order and are matched by requestId.
            var reply = await _bridge.HandleAsync(message);
            AgentWebView.CoreWebView2?.PostWebMessageAsString(reply);
        }

        /// <summary>
        /// 关闭先经提示窗口：无排队任务时直接关闭，有则由用户选择结束任务并退出或继续等待。
        /// 提示窗口在 Closing 返回后再打开（关闭过程中不能再调用 Close）。
        /// </summary>
        private void AiAgentWindow_OnClosing(object sender, CancelEventArgs e)
        {
            // The pass after approval: stop and dispose the WebView2, then let the close proceed.
            if (_canClose)
            {
                AgentWebView.CoreWebView2?.Stop();
                AgentWebView.Dispose();
                return;
            }

            e.Cancel = true;
            // The callback sets _canClose before calling Close, so the re-entered OnClosing takes
            // the dispose path rather than prompting again.
            Dispatcher.BeginInvoke(() => AiAgentCloseTipsWindow.ShowTips(this, () =>
            {
                _canClose = true;
                Close();
            }));
        }
    }
}
