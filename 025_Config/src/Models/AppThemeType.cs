namespace Config.Models
{
    /// <summary>
    /// 软件主题
    /// </summary>
    public enum AppThemeType
    {
        FollowingSystem,
        Dark,
        Light
    }
}
