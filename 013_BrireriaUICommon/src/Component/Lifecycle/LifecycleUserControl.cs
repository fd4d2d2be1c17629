/*
 * User control base that forwards Loaded and Unloaded to a LifecycleViewModelBase found in its
 * DataContext at that moment.
 */
using System.Windows;
using System.Windows.Controls;
using Brireria.Base.Uitls.Models;

namespace Brireria.UI.Common.Component.Lifecycle;

/// <summary>
/// 带生命周期的用户控件：加载时调用视图模型的 OnLoaded，卸载时调用 OnUnLoad。
/// </summary>
public class LifecycleUserControl : UserControl
{
    public LifecycleUserControl()
    {
        Loaded += (_, _) => (DataContext as LifecycleViewModelBase)?.OnLoaded();
        Unloaded += (_, _) => (DataContext as LifecycleViewModelBase)?.OnUnLoad();
    }
}
