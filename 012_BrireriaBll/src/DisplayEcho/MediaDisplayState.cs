namespace Brireria.Bll.DisplayEcho;

/// <summary>
/// 流媒体显示状态（StreamManager.DisplayState）
/// </summary>
public enum MediaDisplayState
{
}
