namespace Brireria.UI.Toolsmenu.ViewModel
{
    /// <summary>
    /// 调试工具页的选项卡（顺序即页面上选项卡的顺序）
    /// </summary>
    public enum DebugToolsTab
    {
        LogFile,
        RealTimeLog,
        FileManager,
        UserSoftware,
        Ssh
    }
}
