/*
 * Request and reply handler for messages sent by the agent web page. HandleAsync parses each JSON
 * message and dispatches on its command to the view model, the cloud login config, or callbacks
 * set by the owning window. Once a command is found, the reply echoes that command and the
 * requestId with a success flag. Width, Height, ReferenceImagePath, OnAddToCanvas and ProgramName
 * are state the window refreshes for each use. BuildReferenceContextAsync packs that state with
 * the reference image as Base64. Unknown commands, bad JSON and exceptions are logged and answered
 * with success false.
 */
using System.IO;
using Brireria.Base.Log;
using Brireria.Base.Utils.Helper;
using Brireria.UI.Cloud.AIAgent.ViewModels;
using Config;

namespace Brireria.UI.Cloud.AIAgent
{
    /// <summary>
    /// 智能体网页与客户端之间的消息桥：网页发来 WebMessage（command/requestId/data），
    /// 按 command 处理后回一条 WebResponseMessage（同一 command/requestId，success 表示是否处理成功）。
    /// </summary>
    internal class AiAgentWebBridge
    {
        /// <summary>
        /// These strings must match the command names the web page sends exactly, since dispatch is
        /// a plain string switch.
        /// </summary>
        internal const string CommandGetToken = "getToken";
        internal const string CommandGetBalance = "getBalance";
        internal const string CommandGetNode = "getNode";
        internal const string CommandGetReferenceContext = "getReferenceContext";
        internal const string CommandAddToCanvas = "addToCanvas";
        internal const string CommandReportEvent = "reportEvent";
        internal const string CommandNeedUpgradeVersion = "needUpgradeVersion";
        internal const string CommandOpenAiSetting = "openAiSetting";
        internal const string CommandClose = "close";

        /// <summary>
        /// Supplies balance, server node and event reporting; it is shared with the owning window.
        /// </summary>
        private readonly AiAgentViewModel _viewModel;

        public AiAgentWebBridge(AiAgentViewModel viewModel)
        {
            _viewModel = viewModel;
        }

        /// <summary>
        /// 画布宽高（编辑时为所选容器的大小）
        /// </summary>
        public int Width { get; set; }

        /// <summary>
        /// Height pairs with Width, and both are sent unchanged in the reference context.
        /// </summary>
        public int Height { get; set; }

        /// <summary>
        /// 编辑时的参考图片路径；生成新图时为空
        /// </summary>
        public string ReferenceImagePath { get; set; }

        /// <summary>
        /// 添加到画布：(type, path, isAiGenerated)
        /// </summary>
        public Action<string, string, bool> OnAddToCanvas { get; set; }

        /// <summary>
        /// Passed along with every reportEvent payload to the view model.
        /// </summary>
        public string ProgramName { get; set; }

        /// <summary>
        /// The next three callbacks are optional; when one is unset, its command still replies with
        /// success true.
        /// </summary>
        public Action OnNeedUpgradeVersion { get; set; }

        public Action OnOpenAiSetting { get; set; }

        public Action OnClose { get; set; }

        /// <summary>
        /// 处理一条网页消息，返回要回给网页的 JSON；无法解析的消息回 success=false
        /// </summary>
        public async Task<string> HandleAsync(string messageJson)
        {
            // Built before parsing so that even a message that fails early still gets a reply,
            // with default Command and RequestId.
            var response = new WebResponseMessage();
            try
            {
                var message = iJsonConvert.DeserializeObject<WebMessage>(messageJson);
                // A message with no command cannot be echoed, so it is answered with the untouched
                // default response.
                if (message == null || string.IsNullOrEmpty(message.Command))
                {
                    NLogHelper.LogWarn(LogModuleType.AiAgent, "Web message without command: " + messageJson);
                    return iJsonConvert.SerializeObject(response);
                }

                response.Command = message.Command;
                // A missing requestId is echoed as an empty string, so the page always receives a
                // string it can match.
                response.RequestId = message.RequestId ?? "";
                // Success is assumed up front; only the cases that can fail overwrite it.
                response.IsSuccess = true;
                switch (message.Command)
                {
                    case CommandGetToken:
                        // The token falls back to an empty string, and success reflects the login
                        // state rather than whether a token was found.
                        response.Data = CommonAppConfig.CloudUserInfo?.UserToken?.AccessToken ?? "";
                        response.IsSuccess = CommonAppConfig.IsCloudUserLogined;
                        break;
                    case CommandGetBalance:
                        // Balance is refreshed before it is read, so the reply carries the current
                        // value and not a cached one.
                        await _viewModel.UpdateUserBalance();
                        response.Data = _viewModel.AiAgentBalance;
                        break;
                    case CommandGetNode:
                        var node = await _viewModel.GetCurrentNode();
                        // A missing node replies with an empty string and success false, which
                        // lets the page tell no node from a failure.
                        response.Data = node == null ? "" : iJsonConvert.SerializeObject(node);
                        response.IsSuccess = node != null;
                        break;
                    case CommandGetReferenceContext:
                        response.Data = await BuildReferenceContextAsync();
                        break;
                    case CommandAddToCanvas:
                        // The command's data is itself a JSON string, so it is parsed a second
                        // time; malformed data throws into the catch below.
                        var body = iJsonConvert.DeserializeObject<AddToCanvasBody>(message.Data);
                        // Fails when the path is empty or no callback is set. For example, data
                        // with path "" gives success false and OnAddToCanvas is not called.
                        response.IsSuccess = !string.IsNullOrEmpty(body?.Path) && OnAddToCanvas != null;
                        if (response.IsSuccess)
                        {
                            // The third argument is always true here, marking items from the page
                            // as AI-generated.
                            OnAddToCanvas(body.Type, body.Path, true);
                        }
                        break;
                    case CommandReportEvent:
                        _viewModel.OnReportEvent(message.Data, ProgramName);
                        break;
                    case CommandNeedUpgradeVersion:
                        OnNeedUpgradeVersion?.Invoke();
                        break;
                    case CommandOpenAiSetting:
                        OnOpenAiSetting?.Invoke();
                        break;
                    case CommandClose:
                        OnClose?.Invoke();
                        break;
                    default:
                        NLogHelper.LogWarn(LogModuleType.AiAgent, "Unknown web message command: " + message.Command);
                        response.IsSuccess = false;
                        break;
                }
            }
            catch (Exception ex)
            {
                // Any failure in parsing or a handler still produces a reply, so the page's
                // pending request is answered.
                NLogHelper.LogError(LogModuleType.AiAgent, "Handle web message error", ex);
                response.IsSuccess = false;
            }

            return iJsonConvert.SerializeObject(response);
        }

        /// <summary>
        /// 参考上下文：画布宽高与参考图片（Base64）及其读取状态
        /// </summary>
        public async Task<string> BuildReferenceContextAsync()
        {
            // Stays FileMissing when the path is empty or no file exists there, with imageData
            // left as "".
            var status = AiAgentEditImageDataStatus.FileMissing;
            var imageData = "";
            if (!string.IsNullOrEmpty(ReferenceImagePath) && File.Exists(ReferenceImagePath))
            {
                var bytes = await File.ReadAllBytesAsync(ReferenceImagePath);
                // A zero-byte file gives EmptyData and an empty Base64 string; any content gives
                // Success.
                status = bytes.Length == 0 ? AiAgentEditImageDataStatus.EmptyData : AiAgentEditImageDataStatus.Success;
                imageData = Convert.ToBase64String(bytes);
            }

            // The keys width, height, imageData and status form the payload the page reads; status
            // is the enum member's name.
            return iJsonConvert.SerializeObject(new
            {
                width = Width,
                height = Height,
                imageData,
                status = status.ToString()
            });
        }
    }
}
