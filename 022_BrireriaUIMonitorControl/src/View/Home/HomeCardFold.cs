using System.Windows;

namespace Brireria.UI.MonitorControl.View.Home
{
    /// <summary>
    /// 首页卡片折叠支持：给资源卡 View（如 <c>ProgramListView</c> / <c>ScreenBaseView</c>）
    /// 在根 Grid 上挂附加属性 <c>HomeCardFold.IsAvailable</c>，由该卡片的
    /// ViewModel 根据“有没有任何资源”计算并写入；HomeView 通过统一折叠计算器按 X/Y 折叠，
    /// Grid 用 Visibility 绑定该属性完成隐藏/显示，避免每个卡片自己折叠自己（那会造成
    /// 多个卡都折叠且估算不一致，中间出现空洞位）。
    /// </summary>
    public static class HomeCardFold
    {
        /// <summary>
        /// 该卡片是否可用（有可显示的资源）。
        /// true = 可显示（参与占位计算）；false = 不可用（折叠隐藏，让出位置）。
        /// </summary>
        public static readonly DependencyProperty IsAvailableProperty =
            DependencyProperty.RegisterAttached(
                "IsAvailable",
                typeof(bool),
                typeof(HomeCardFold),
                new PropertyMetadata(true, OnIsAvailableChanged));

        public static bool GetIsAvailable(DependencyObject element)
        {
            return (bool)element.GetValue(IsAvailableProperty);
        }

        public static void SetIsAvailable(DependencyObject element, bool value)
        {
            element.SetValue(IsAvailableProperty, value);
        }

        /// <summary>
        /// 值变化时通知 HomeView 重算折叠（向上找 IHomeCardFoldHost，
        /// 如找不到则什么都不做，保证对其他页面零影响）。
        /// </summary>
        private static void OnIsAvailableChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // IsAvailable defaults to true, so a card that never sets it counts as available and
            // does not trigger this callback. The walk uses the logical tree and stops at the
            // nearest IHomeCardFoldHost. With no host above, it does nothing.
            for (DependencyObject? current = LogicalTreeHelper.GetParent(d);
                 current != null;
                 current = LogicalTreeHelper.GetParent(current))
            {
                if (current is IHomeCardFoldHost host)
                {
                    host.ApplyFold();
                    return;
                }
            }
        }
    }
}
