/*
 * Identifies which step of binding a shared texture on one adapter failed; None means no failure
 * was recorded.
 */
namespace Brireria.UI.Program.Helper
{
    /// <summary>
    /// 在某个适配器上绑定共享纹理失败的原因
    /// </summary>
    public enum AdapterBindFailureReason
    {
        None,
        NoWindowHandle,
        CreateDeviceFailed,
        OpenSharedTextureFailed,
        GetSurfaceFailed,
    }
}
