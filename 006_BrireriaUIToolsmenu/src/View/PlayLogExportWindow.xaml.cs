/*
 * Export dialog laid over the main window: it takes the main window as owner and copies its
 * current size, or 1280 by 720 when there is none. PlayLogExportViewModel closes it through
 * RequestClose, whose success flag becomes DialogResult. The close button does the same with
 * false, but is ignored while the view model is busy.
 */
using System.Windows;
using Brireria.UI.Common.ViewModel;
using Brireria.UI.Toolsmenu.ViewModel;

namespace Brireria.UI.Toolsmenu.View
{
    public partial class PlayLogExportWindow : MaskWindow
    {
        public PlayLogExportWindow()
        {
            InitializeComponent();
            Owner = Application.Current.MainWindow;
            Width = Application.Current.MainWindow?.ActualWidth ?? 1280;
            Height = Application.Current.MainWindow?.ActualHeight ?? 720;
        }

        protected override void OnContentRendered(System.EventArgs e)
        {
            base.OnContentRendered(e);
            if (DataContext is PlayLogExportViewModel viewModel)
            {
                // Removing the handler before adding it keeps exactly one subscription if content
                // is rendered again.
                viewModel.RequestClose -= OnRequestClose;
                viewModel.RequestClose += OnRequestClose;
            }
        }

        private void OnRequestClose(bool success)
        {
            DialogResult = success;
            Close();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is PlayLogExportViewModel viewModel && viewModel.IsBusy)
            {
                return;
            }
            DialogResult = false;
            Close();
        }
    }
}
