namespace Brireria.UI.Program.AiBeautify.Editor;

/// <summary>
/// native CEF 编辑器桥：同步投递请求（返回 0 表示已受理），结果经 <see cref="EventReceived"/> 异步回报。
/// </summary>
public interface IRtPreviewCefBridge : IAsyncDisposable
{
    event EventHandler<RtPreviewCefEvent>? EventReceived;

    int Create(string requestId, HtmlEditorPageContext context, string sessionId);

    int SendCommand(string requestId, string windowId, string sessionId, HtmlEditorCommand command);

    int Export(string requestId, string windowId, string sessionId, string htmlPath, string pngPath);

    int Destroy(string requestId, string windowId, string sessionId);
}
