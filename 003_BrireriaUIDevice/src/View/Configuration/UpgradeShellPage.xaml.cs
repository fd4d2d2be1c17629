/*
 * Shell page that hosts the upgrade pages in an inner Frame. On load it blocks the Frame's Back
 * navigation and gives the Frame to RouterManager's upgrade router. On unload it undoes both,
 * clearing the Frame content before resetting the router.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using Brireria.Base.FrameRouter.Attributes;
using Brireria.Base.FrameRouter.Service;
using Brireria.Base.Log;
using Brireria.UI.Common.Component.Lifecycle;
using Brireria.UI.Device.ViewModel.Configuration;
using Brireria.UI.Common.Component;

namespace Brireria.UI.Device.View.Configuration;

/// <summary>
/// UpgradeShellPage.xaml 的交互逻辑
/// </summary>
[InjectViewModel(typeof(UpgradeShellViewModel))]
public partial class UpgradeShellPage : LifecyclePage
{
	public UpgradeShellPage()
	{
		this.InitializeComponent();
	}

	protected override void OnPage_Loaded(object sender, RoutedEventArgs e)
	{
		// 挂载 Frame 导航拦截（禁止 Back/GoBack）
		UpgradeInnerFrame.Navigating += OnUpgradeInnerFrameNavigating;

		// The Navigating handler is attached before the router is given the Frame, so its first
		// navigations are already filtered.
		RouterManager.Instance.InitUpgradeInnerRouter(UpgradeInnerFrame);
		NLogHelper.LogInfo(Brireria.Base.Log.LogModuleType.UPGRADE, "UpgradeShellPage OnLoaded InitUpgradeInnerRouter");

		base.OnPage_Loaded(sender, e);
	}

	protected override void OnPage_UnLoaded(object sender, RoutedEventArgs e)
	{
		// 卸载前解绑
		UpgradeInnerFrame.Navigating -= OnUpgradeInnerFrameNavigating;

		// 关键：先清空 Frame 的内容，确保子页面及其绑定的 ViewModel 都被释放
		UpgradeInnerFrame.Content = null;

		// 再重置子 Router
		RouterManager.Instance.ResetUpgradeInnerRouter();
		NLogHelper.LogInfo(Brireria.Base.Log.LogModuleType.UPGRADE, "UpgradeShellPage OnUnLoaded ResetUpgradeInnerRouter");

		base.OnPage_UnLoaded(sender, e);
	}

	/// <summary>
	/// 拦截子 Frame 的 Back 导航（前进/后退按钮、Backspace 键）
	/// </summary>
	private void OnUpgradeInnerFrameNavigating(object sender, NavigatingCancelEventArgs e)
	{
		// Only Back navigation is cancelled; forward, new and refresh navigations go through.
		if (e.NavigationMode == NavigationMode.Back)
		{
			e.Cancel = true;
			NLogHelper.LogInfo(LogModuleType.UPGRADE, "UpgradeShellPage 取消子 Frame Back 导航");
		}
	}
}
