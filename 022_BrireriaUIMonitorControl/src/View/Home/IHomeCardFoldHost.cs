namespace Brireria.UI.MonitorControl.View.Home
{
    /// <summary>
    /// 首页卡片折叠的宿主：卡片的 HomeCardFold.IsAvailable 变化时由 HomeCardFold 调用，重算折叠
    /// </summary>
    public interface IHomeCardFoldHost
    {
        void ApplyFold();
    }
}
