using System.Windows;
using Brireria.UI.Schedule.ViewModel.Component;

namespace Brireria.UI.Schedule.View.Component
{
    /// <summary>
    /// 新增排期条目窗口，DataContext 为 AddScheduleViewModel
    /// </summary>
    public partial class AddScheduleWindow : Window
    {
        public AddScheduleWindow()
        {
            InitializeComponent();
            DataContext = new AddScheduleViewModel();
        }
    }
}
