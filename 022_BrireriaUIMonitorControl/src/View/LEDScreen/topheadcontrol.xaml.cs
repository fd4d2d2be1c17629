/*
 * Header cell for the top ruler; ScreenConfigMain.SetScale resizes its Width to follow the zoom.
 */
using System.Windows.Controls;
using Brireria.UI.MonitorControl.ViewModel.LEDScreen;
namespace Brireria.UI.MonitorControl.View.LEDScreen
{
    /// <summary>
    /// TopHeadControl.xaml 的交互逻辑
    /// </summary>
    public partial class TopHeadControl : UserControl
    {
        public TopHeadControl()
        {
            InitializeComponent();
        }
    }
}
