namespace Brireria.Base.FrameRouter.Navigation;

/// <summary>
/// 路由页面的创建方式
/// </summary>
public enum RouterPageStartType
{
    /// <summary>
    /// 第一次导航时创建，之后复用同一个页面
    /// </summary>
    Singleton = 0,

    /// <summary>
    /// 每次导航都创建新页面
    /// </summary>
    NewInstance,
}
