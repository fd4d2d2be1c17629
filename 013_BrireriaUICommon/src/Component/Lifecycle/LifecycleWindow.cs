/*
 * Window base that notifies a LifecycleViewModelBase DataContext on Loaded and again once the
 * window is Closed.
 */
using System.Windows;
using Brireria.Base.Uitls.Models;

namespace Brireria.UI.Common.Component.Lifecycle;

/// <summary>
/// 带生命周期的窗口：加载时调用视图模型的 OnLoaded，关闭后调用 OnUnLoad。
/// </summary>
public class LifecycleWindow : Window
{
    public LifecycleWindow()
    {
        Loaded += (_, _) => (DataContext as LifecycleViewModelBase)?.OnLoaded();
        Closed += (_, _) => (DataContext as LifecycleViewModelBase)?.OnUnLoad();
    }
}
