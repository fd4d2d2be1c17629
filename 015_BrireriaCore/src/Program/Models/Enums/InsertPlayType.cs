namespace Brireria.Core.Program.Models.Enums;

/// <summary>
/// 插播类型
/// </summary>
public enum InsertPlayType
{
    /// <summary>
    /// 定时播放
    /// </summary>
    TIMING,
    /// <summary>
    /// 时段播放
    /// </summary>
    PERIOD
}
