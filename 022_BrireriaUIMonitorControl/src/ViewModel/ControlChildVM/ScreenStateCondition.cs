/*
 * Bindable time point for a screen on/off schedule; a new instance starts at 00:00 with the screen
 * open, which is what ScreenStateTimeSetVM's AddCommand adds.
 */
using Brireria.Base.Uitls.Models;

namespace Brireria.UI.MonitorControl.ViewModel.ControlChildVM
{
    /// <summary>
    /// 定时屏幕状态的一个时间点：从 Time（HH:mm）起开屏（IsOpen）或关屏
    /// </summary>
    public class ScreenStateCondition : ViewModelBase
    {
        private string _time = "00:00";
        private bool _isOpen = true;

        public string Time
        {
            get => _time;
            set => SetProperty(ref _time, value);
        }

        public bool IsOpen
        {
            get => _isOpen;
            set => SetProperty(ref _isOpen, value);
        }
    }
}
