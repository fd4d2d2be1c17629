using System.Windows;
using Brireria.UI.Schedule.ViewModel.Component;

namespace Brireria.UI.Schedule.View.Component
{
    /// <summary>
    /// 选择节目窗口，DataContext 为 SelectProgramViewModel
    /// </summary>
    public partial class SelectProgramWindow : Window
    {
        public SelectProgramWindow()
        {
            InitializeComponent();
            DataContext = new SelectProgramViewModel();
        }
    }
}
