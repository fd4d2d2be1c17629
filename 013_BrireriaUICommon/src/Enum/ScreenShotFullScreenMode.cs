namespace Brireria.UI.Common.Enum;

/// <summary>
/// 截图全屏窗口的打开方式
/// </summary>
public enum ScreenShotFullScreenMode
{
    /// <summary>
    /// 实时监控：窗口显示随截图刷新的画面
    /// </summary>
    Monitoring = 0,

    /// <summary>
    /// 抓帧：窗口显示打开时冻结的一帧，可下载
    /// </summary>
    FrameCapture,
}
