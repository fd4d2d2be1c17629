using Brireria.UI.Program.qt;

namespace Brireria.UI.Program.AiBeautify.Editor;

/// <summary>native CEF 编辑器入口（JSON 请求，返回 0 表示已受理）；测试可替换。</summary>
public interface IRtPreviewCefNativeApi
{
    void SetEventCallback(RtPreviewDll.CefWebEventCallback callback);

    int Create(string requestJson);

    int Destroy(string requestJson);

    int SendCommand(string requestJson);

    int Export(string requestJson);
}
