namespace Brireria.Base.Const;

/// <summary>
/// 页面文件加载记录所属的列表
/// </summary>
public enum IndexFrom
{
    /// <summary>节目（播放表）的页</summary>
    PlayList
}
