/*
 * Lists the four states one screenshot request can be in: none, processing, success or failed.
 */
namespace Brireria.Bll.Device
{
    /// <summary>
    /// 一次截图请求的处理状态
    /// </summary>
    public enum ScreenShotProcessState
    {
        None,
        Processing,
        Success,
        Failed,
    }
}
