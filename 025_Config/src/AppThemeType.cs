namespace Config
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
