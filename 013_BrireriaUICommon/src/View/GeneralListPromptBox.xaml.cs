/*
 * Shows a resizable prompt window that covers the main window, with a GeneralPromptBoxViewModel
 * built from null as its data context; its button closes it.
 */
using Brireria.UI.Common.ViewModel;
using System.Windows;
using System.Windows.Controls;

namespace Brireria.UI.Common.View
{
    /// <summary>
    /// GeneralListPromptBox.xaml 的交互逻辑
    /// </summary>
    public partial class GeneralListPromptBox : Window
    {
        public GeneralListPromptBox()
        {
            InitializeComponent();

            this.DataContext = new GeneralPromptBoxViewModel(null);

            this.Owner = System.Windows.Application.Current.MainWindow;
            this.ResizeMode = ResizeMode.CanResize;
            // This needs Application.Current.MainWindow to exist at construction; the size copies
            // its current actual size.
            this.Width = Application.Current.MainWindow.ActualWidth;
            this.Height = Application.Current.MainWindow.ActualHeight;
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
