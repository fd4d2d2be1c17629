/*
 * Process-wide singleton holding one RouterService per navigable frame. Each Init method wraps a
 * frame in a router that navigates by setting the frame's Content. Each Reset clears that router
 * and sets the property back to null, so code using a property must allow for null before Init and
 * after Reset. The main base page router has no Reset here and stays set once initialised.
 */
using System.Windows.Controls;
using Brireria.Base.FrameRouter.Service;

namespace Brireria.UI.Common.Component;

/// <summary>
/// 程序中各个 Frame 的路由。页面在加载时用 Init* 把自己的 Frame 交给对应路由，卸载时 Reset*；
/// 没有初始化的路由为 null。
/// </summary>
public sealed class RouterManager
{
    /// <summary>
    /// Lazy builds the instance on first access to Instance, once, even when threads race.
    /// </summary>
    private static readonly Lazy<RouterManager> LazyInstance = new(() => new RouterManager());

    /// <summary>
    /// Private, so Instance is the only way to get the manager.
    /// </summary>
    private RouterManager()
    {
    }

    public static RouterManager Instance => LazyInstance.Value;

    /// <summary>
    /// 主窗口 Frame 的路由
    /// </summary>
    public RouterService MainWindowRouter { get; private set; }

    /// <summary>
    /// 主页内容区的路由
    /// </summary>
    public RouterService MainBasePageRouter { get; private set; }

    /// <summary>
    /// 监控区的路由
    /// </summary>
    public RouterService MonitorRouter { get; private set; }

    /// <summary>
    /// 监控首页设置区的路由
    /// </summary>
    public RouterService MonitorHomeSettingRouter { get; private set; }

    /// <summary>
    /// 选中分组时的屏幕区路由
    /// </summary>
    public RouterService ScreenSelectedGroupRouter { get; private set; }

    /// <summary>
    /// 升级外壳页内部 Frame 的路由
    /// </summary>
    public RouterService UpgradeInnerRouter { get; private set; }

    /// <summary>
    /// Calling Init again replaces the router without clearing the previous one.
    /// </summary>
    public void InitMainRouter(Frame frame) => MainWindowRouter = CreateRouter(frame);

    /// <summary>
    /// Clears the old router's state and leaves the property null for later callers.
    /// </summary>
    public void ResetMainRouter() => MainWindowRouter = Reset(MainWindowRouter);

    /// <summary>
    /// 主页内容区的 Frame（设备工作区、开发者选项等）
    /// </summary>
    public void InitMainBasePageRouter(Frame frame) => MainBasePageRouter = CreateRouter(frame);

    /// <summary>
    /// 设备“监控”页的 Frame（监控首页、设备日志等）
    /// </summary>
    public void InitMonitorRouter(Frame frame) => MonitorRouter = CreateRouter(frame);

    public void ResetMonitorRouter() => MonitorRouter = Reset(MonitorRouter);

    /// <summary>
    /// 选中分组时“监控”页的 Frame（分组监控首页、设备日志、分组卡片详情）
    /// </summary>
    public void InitScreenSelectedGroupRouter(Frame frame) => ScreenSelectedGroupRouter = CreateRouter(frame);

    public void ResetScreenSelectedGroupRouter() => ScreenSelectedGroupRouter = Reset(ScreenSelectedGroupRouter);

    public void InitUpgradeInnerRouter(Frame frame) => UpgradeInnerRouter = CreateRouter(frame);

    public void ResetUpgradeInnerRouter() => UpgradeInnerRouter = Reset(UpgradeInnerRouter);

    /// <summary>
    /// 分组监控首页的设置区 Frame，作为监控首页设置区的路由
    /// </summary>
    public void InitGroupMonitorHomeSettingRouter(Frame frame) => MonitorHomeSettingRouter = CreateRouter(frame);

    public void ResetGroupMonitorHomeSettingRouter() => MonitorHomeSettingRouter = Reset(MonitorHomeSettingRouter);

    private static RouterService CreateRouter(Frame frame)
    {
        // The closure holds the frame, so a router keeps navigating that frame until it is
        // replaced.
        return new RouterService(page => frame.Content = page);
    }

    private static RouterService Reset(RouterService router)
    {
        // Safe to call before Init, when the router is still null.
        router?.Clear();
        return null;
    }
}
