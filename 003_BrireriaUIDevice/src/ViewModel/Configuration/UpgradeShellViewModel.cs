/*
 * Drives a firmware upgrade shell with three tabs. Each tab command records the method both on the
 * view model and on UpgradeService, then navigates the inner router; local upgrade and downgrade
 * share one page, which is told its mode by parameter. On load it tidies earlier session state,
 * registers both routes and reopens the current tab; on unload it records the closing state before
 * the base cleanup. The router calls are null-conditional, so if the inner router is not set when
 * OnLoaded runs, registration and navigation are skipped without error.
 */
using System.Windows.Input;
using Microsoft.Practices.Composite.Presentation.Commands;
using Brireria.Base.FrameRouter.Navigation;
using Brireria.Base.Log;
using Brireria.Base.Uitls.Models;
using Brireria.Bll.Device.Maintenance;
using Brireria.Bll.Model.Upgrade;
using Brireria.UI.Common.Component;
using Brireria.UI.Device.View.Configuration;

namespace Brireria.UI.Device.ViewModel.Configuration
{
    /// <summary>
    /// 固件升级外壳：本地升级、本地降级、在线升级三个标签，页面显示在外壳的内部路由中。
    /// 进入时整理上次留下的升级会话，离开时记下是否仍有设备在升级。
    /// </summary>
    public class UpgradeShellViewModel : LifecycleViewModelBase
    {
        private const string LocalUpgradeRoute = nameof(LocalUpgradePage);
        private const string OnlineUpgradeRoute = nameof(OnlineUpgradePage);
        /// <summary>
        /// Starts on local upgrade. Because this is instance state, a shell loaded again on the
        /// same instance reopens the last tab chosen.
        /// </summary>
        private UpgradeMethodType _currentMethod = UpgradeMethodType.LocalUpgrade;

        public UpgradeShellViewModel()
        {
            LocalUpgradeCommand = new DelegateCommand<object>(_ => ShowTab(UpgradeMethodType.LocalUpgrade));
            LocalDegradeCommand = new DelegateCommand<object>(_ => ShowTab(UpgradeMethodType.LocalDegrade));
            OnlineUpgradeCommand = new DelegateCommand<object>(_ => ShowTab(UpgradeMethodType.OnLine));
            // Back goes through the main window router, not the inner one.
            BackCommand = new DelegateCommand<object>(_ => RouterManager.Instance.MainWindowRouter?.GoBack());
        }

        public UpgradeMethodType CurrentMethod
        {
            get => _currentMethod;
            private set => SetProperty(ref _currentMethod, value);
        }

        public ICommand LocalUpgradeCommand { get; }

        public ICommand LocalDegradeCommand { get; }

        public ICommand OnlineUpgradeCommand { get; }

        public ICommand BackCommand { get; }

        /// <summary>
        /// 外壳页面已把内部 Frame 交给 UpgradeInnerRouter 之后调用
        /// </summary>
        public override void OnLoaded()
        {
            base.OnLoaded();
            // The cleanup runs before routes are registered and the tab is shown, so the first
            // page shown comes after the session has been tidied.
            UpgradeService.Instance.ApplyReenterCleanup();
            UpgradeService.Instance.ClearClosingState();

            var router = RouterManager.Instance.UpgradeInnerRouter;
            router?.RegisterRoute(LocalUpgradeRoute, typeof(LocalUpgradePage), RouterPageStartType.Singleton);
            router?.RegisterRoute(OnlineUpgradeRoute, typeof(OnlineUpgradePage), RouterPageStartType.Singleton);
            ShowTab(CurrentMethod);
        }

        public override void OnUnLoad()
        {
            // The closing state is recorded before the base unload runs.
            UpgradeService.Instance.RecordClosingState();
            base.OnUnLoad();
        }

        private void ShowTab(UpgradeMethodType method)
        {
            // Logs the old and new method before the switch; on load both are the same.
            NLogHelper.LogInfo(LogModuleType.UPGRADE, $"UpgradeShell 切换标签 {CurrentMethod} -> {method}");
            CurrentMethod = method;
            // 升级服务按这里的方式选择执行器（本地升级、本地降级或在线升级）
            UpgradeService.Instance.UpgradeMethodType = method;
            var router = RouterManager.Instance.UpgradeInnerRouter;
            // Online upgrade has its own page and is given no parameters.
            if (method == UpgradeMethodType.OnLine)
            {
                router?.NavigateTo(OnlineUpgradeRoute);
                return;
            }

            // 本地升级与降级共用一个页面，由参数切换模式
            router?.NavigateTo(LocalUpgradeRoute, new Dictionary<string, object> { { "UpgradeMethodType", method } });
        }
    }
}
