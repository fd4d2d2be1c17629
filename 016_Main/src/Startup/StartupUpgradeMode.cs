namespace Main.Startup
{
    /// <summary>
    /// None is 0 and matches the coordinator's initial mode. Only LegacyDbMigration makes
    /// StartupUpgradeCoordinator show prompt text.
    /// </summary>
    public enum StartupUpgradeMode
    {
        /// <summary>无升级：显示忙碌动画、隐藏提示文本、入口可用。</summary>
        None,

        /// <summary>V1 主程序自升级：隐藏忙碌动画、显示升级提示文本、强制禁用入口。</summary>
        LegacyDbMigration,

        /// <summary>播放列表时长补偿：静默后台操作，复用 None 模式 UI 行为。</summary>
        PlaylistDurationBackfill,

        /// <summary>播放列表小列补偿：静默后台操作，复用 None 模式 UI 行为。</summary>
        PlaylistColumnBackfill,
    }
}
