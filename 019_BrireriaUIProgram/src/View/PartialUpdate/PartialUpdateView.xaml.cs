/*
 * Modal dialog owned by the main window with a fresh PartialUpdateViewModel; confirm closes it
 * with DialogResult true, and the caller reads the chosen numbers from the view model after it
 * closes.
 */
using System.Windows;
using Brireria.UI.Program.ViewModel.PartialUpdate;

namespace Brireria.UI.Program.View.PartialUpdate
{
    /// <summary>
    /// JT 局部更新编号选择：确认时 DialogResult 为 true，编号由 PartialUpdateViewModel.GetCheckedCount 取得
    /// </summary>
    public partial class PartialUpdateView : Window
    {
        public PartialUpdateView()
        {
            InitializeComponent();
            Owner = Application.Current.MainWindow;
            DataContext = new PartialUpdateViewModel();
        }

        private void Confirm_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
