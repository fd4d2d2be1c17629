/*
 * Displays the startup upgrade state from StartupUpgradeCoordinator. When its prompt flag is set,
 * both texts show and the busy indicator hides; otherwise only the indicator shows. The page
 * follows ModeChanged while it is loaded and refreshes on each change.
 */
using System.Windows;
using System.Windows.Controls;
using Main.Startup;

namespace Main.View
{
    /// <summary>
    /// 启动升级页（旧库迁移、节目列回填时作为主窗口首页）：旧库迁移时显示升级文案，其他模式显示忙碌动画
    /// </summary>
    public partial class SelfUpgradePage : Page
    {
        public SelfUpgradePage()
        {
            InitializeComponent();
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // Removing and then adding means reloading the page never leaves a second handler
            // attached.
            StartupUpgradeCoordinator.ModeChanged -= OnModeChanged;
            StartupUpgradeCoordinator.ModeChanged += OnModeChanged;
            UpdatePrompt();
        }

        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            StartupUpgradeCoordinator.ModeChanged -= OnModeChanged;
        }

        /// <summary>
        /// 模式可能在后台线程变更，切回 UI 线程刷新
        /// </summary>
        private void OnModeChanged()
        {
            Dispatcher.BeginInvoke(UpdatePrompt);
        }

        /// <summary>
        /// The texts are refreshed even while hidden, so they are already current when the prompt
        /// flag turns on.
        /// </summary>
        private void UpdatePrompt()
        {
            var (promptText, subText) = StartupUpgradeCoordinator.GetPromptTexts();
            PromptText.Text = promptText;
            SubText.Text = subText;
            var showPrompt = StartupUpgradeCoordinator.ShowPromptText;
            PromptText.Visibility = showPrompt ? Visibility.Visible : Visibility.Collapsed;
            SubText.Visibility = showPrompt ? Visibility.Visible : Visibility.Collapsed;
            BusyIndicator.Visibility = showPrompt ? Visibility.Collapsed : Visibility.Visible;
        }
    }
}
