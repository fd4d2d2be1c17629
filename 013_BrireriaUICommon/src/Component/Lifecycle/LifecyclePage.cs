/*
 * Page base class that forwards its Loaded and Unloaded events to its DataContext when that is a
 * LifecycleViewModelBase.
 */
using System.Windows;
using System.Windows.Controls;
using Brireria.Base.Uitls.Models;

namespace Brireria.UI.Common.Component.Lifecycle;

/// <summary>
/// 带生命周期的页面：加载时调用视图模型的 OnLoaded，卸载时调用 OnUnLoad。
/// </summary>
public class LifecyclePage : Page
{
    public LifecyclePage()
    {
        Loaded += OnPage_Loaded;
        Unloaded += OnPage_UnLoaded;
    }

    /// <summary>
    /// DataContext is read when the event fires, so a view model set after construction is still
    /// notified; an override must call base to keep that.
    /// </summary>
    protected virtual void OnPage_Loaded(object sender, RoutedEventArgs e)
    {
        (DataContext as LifecycleViewModelBase)?.OnLoaded();
    }

    protected virtual void OnPage_UnLoaded(object sender, RoutedEventArgs e)
    {
        (DataContext as LifecycleViewModelBase)?.OnUnLoad();
    }
}
