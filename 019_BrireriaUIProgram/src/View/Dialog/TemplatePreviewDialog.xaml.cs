/*
 * Modal template preview window created only through ShowPreview, which builds the view model,
 * shows the dialog and, once it has closed, passes the view model's PendingApplyItem to the apply
 * callback. Loading opens the item asynchronously, scrolling the similar list to its bottom loads
 * more, and closing unhooks RequestClose and disposes the view model's runtime.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Brireria.BLL.Cloud.Template;
using Brireria.UI.Program.Interfaces;
using Brireria.UI.Program.ViewModel.BottomTab;
using Brireria.UI.Program.ViewModel.Dialog;

namespace Brireria.UI.Program.View.Dialog
{
    /// <summary>
    /// 模板预览弹层：封面、标签、相似推荐与「做同款」。关闭后若选了做同款，把该模板交给应用回调。
    /// </summary>
    public partial class TemplatePreviewDialog : Window
    {
        private readonly TemplatePreviewDialogViewModel _viewModel;
        private readonly TemplateItemViewModel _item;

        private TemplatePreviewDialog(TemplatePreviewDialogViewModel viewModel, TemplateItemViewModel item)
        {
            InitializeComponent();
            _viewModel = viewModel;
            _item = item;
            DataContext = viewModel;
            // The view model closes the window by raising RequestClose; the subscription is
            // removed again in the Closed handler.
            viewModel.RequestClose += Close;
        }

        public static void ShowPreview(
            TemplateItemViewModel item,
            ITemplateService templateService,
            IPlayListCanvasHost canvasHost,
            string orientation,
            Window owner,
            Action<TemplateItemViewModel> applyAfterClose)
        {
            var viewModel = new TemplatePreviewDialogViewModel(templateService, canvasHost, orientation);
            var dialog = new TemplatePreviewDialog(viewModel, item) { Owner = owner };
            // Blocks until the dialog closes, so the apply callback always runs after the window
            // is gone; it is skipped when no item was chosen or no callback was given.
            dialog.ShowDialog();

            if (viewModel.PendingApplyItem != null)
            {
                applyAfterClose?.Invoke(viewModel.PendingApplyItem);
            }
        }

        private async void TemplatePreviewDialog_OnLoaded(object sender, RoutedEventArgs e)
        {
            // The window is already shown while OpenAsync is still loading the item's content.
            await _viewModel.OpenAsync(_item);
        }

        private void TemplatePreviewDialog_OnClosed(object sender, EventArgs e)
        {
            _viewModel.RequestClose -= Close;
            _viewModel.DisposeRuntime();
        }

        private void SimilarList_OnScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // 滚到底加载下一页相似推荐
            if (e.VerticalChange > 0 && e.VerticalOffset + e.ViewportHeight >= e.ExtentHeight - 1)
            {
                _ = _viewModel.LoadMoreSimilarAsync();
            }
        }
    }
}
