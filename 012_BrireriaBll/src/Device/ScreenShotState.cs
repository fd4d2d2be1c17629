namespace Brireria.Bll.Device
{
    /// <summary>
    /// 设备截图区显示的状态：截图本身，或代替截图显示的提示（离线、未登录、版本低、外部源、无节目、黑屏、关屏等）
    /// </summary>
    public enum ScreenShotState
    {
        /// <summary>无</summary>
        None,
        /// <summary>自动截图</summary>
        ScreenShot,
        /// <summary>手动截图</summary>
        ManualScreenShot,
        /// <summary>离线</summary>
        Offline,
        /// <summary>未登录</summary>
        LogOut,
        /// <summary>设备版本过低</summary>
        VersionLow,
        /// <summary>不在线</summary>
        NotOnline,
        /// <summary>未连接</summary>
        NotConnected,
        /// <summary>外部输入源（HDMI 等）</summary>
        OutsideSource,
        /// <summary>外部源播放中</summary>
        ExternalSource,
        /// <summary>没有节目播放</summary>
        NoProgramPlay,
        /// <summary>黑屏</summary>
        BlackScreen,
        /// <summary>屏幕已关闭</summary>
        Closed,
        /// <summary>屏幕已打开</summary>
        Opened,
    }
}
