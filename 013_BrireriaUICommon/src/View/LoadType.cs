namespace Brireria.UI.Common.View;

/// <summary>
/// 页面/区块的数据加载状态
/// </summary>
public enum LoadType
{
    /// <summary>
    /// 未加载
    /// </summary>
    Normal = 0,

    /// <summary>
    /// 加载中
    /// </summary>
    Loading,

    /// <summary>
    /// 已加载
    /// </summary>
    Loaded,

    /// <summary>
    /// 加载出错
    /// </summary>
    Error,

    /// <summary>
    /// 网络异常
    /// </summary>
    Network,

    /// <summary>
    /// 操作完成
    /// </summary>
    Completed,

    /// <summary>
    /// 操作失败
    /// </summary>
    Failed,
}
