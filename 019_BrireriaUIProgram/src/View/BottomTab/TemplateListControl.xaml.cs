/*
 * Code-behind for the cloud template tab that relays view events to TemplateListControlViewModel:
 * becoming visible hands over the canvas host and activates the view model, unloading notifies it,
 * scrolling down to the bottom asks for the next page, and size changes report the scroll viewer's
 * width so cards per row can be recomputed.
 */
using System.Windows;
using System.Windows.Controls;
using Brireria.UI.Program.Interfaces;
using Brireria.UI.Program.ViewModel.BottomTab;

namespace Brireria.UI.Program.View.BottomTab
{
    /// <summary>
    /// 云模版页签：DataContext 为 TemplateListControlViewModel；页签显示时以编辑器为画布宿主激活列表，
    /// 滚到底时翻页，宽度变化时重算每行卡片数。
    /// </summary>
    public partial class TemplateListControl : UserControl
    {
        /// <summary>
        /// 画布宿主（节目编辑 ViewModel）
        /// </summary>
        public static readonly DependencyProperty CanvasHostProperty =
            DependencyProperty.Register(nameof(CanvasHost), typeof(IPlayListCanvasHost), typeof(TemplateListControl), new PropertyMetadata(null));

        public TemplateListControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Read only when the control becomes visible, so a new host set while the tab is showing
        /// reaches the view model on the next showing.
        /// </summary>
        public IPlayListCanvasHost CanvasHost
        {
            get => (IPlayListCanvasHost)GetValue(CanvasHostProperty);
            set => SetValue(CanvasHostProperty, value);
        }

        private void TemplateListControl_OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Unloaded drops the host, so it is handed over again on every showing.
            if (e.NewValue is true && DataContext is TemplateListControlViewModel vm)
            {
                // Assigned before OnActivated so activation already sees the host.
                vm.CanvasHost = CanvasHost;
                vm.OnActivated();
            }
        }

        private void TemplateListControl_OnUnloaded(object sender, RoutedEventArgs e)
        {
            (DataContext as TemplateListControlViewModel)?.OnUnloaded();
        }

        private void ListScroll_OnScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // Only a scroll that reaches the bottom asks for the next page.
            if (DataContext is TemplateListControlViewModel vm && e.VerticalChange > 0 &&
                ListScroll.VerticalOffset + ListScroll.ViewportHeight >= ListScroll.ExtentHeight - 1)
            {
                // The returned task is discarded; the handler does not wait for the page to load.
                _ = vm.OnScrollNearBottomAsync(true);
            }
        }

        private void ListScroll_OnSizeChanged(object sender, SizeChangedEventArgs e)
        {
            (DataContext as TemplateListControlViewModel)?.UpdateViewportWidth(ListScroll.ActualWidth);
        }
    }
}
