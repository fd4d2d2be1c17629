/*
 * Code-behind that sends slider values to its view model when the left mouse button is released
 * over a slider.
 */
using System.Windows.Input;
using Brireria.UI.Common.Component.Lifecycle;
using Brireria.UI.MonitorControl.ViewModel.UserControlViewMode;

namespace Brireria.UI.Controls.View.ControlChildView
{
    /// <summary>
    /// 画面设置页（ControlPictureViewModel）：亮度、色温、黑屏、音量。滑块松开时才下发到设备。
    /// </summary>
    public partial class ControlPictureView : LifecycleUserControl
    {
        public ControlPictureView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Null when DataContext is missing or of another type, and then each handler does nothing.
        /// </summary>
        private ControlPictureViewModel ViewModel => DataContext as ControlPictureViewModel;

        /// <summary>
        /// Runs on every left-button release over the slider, including a plain click.
        /// </summary>
        private void BrightnessSlider_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            ViewModel?.ValueChangeCommand.Execute(null);
        }

        private void ColorTemperatureSlider_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // The cast truncates the slider value, e.g. 6499.7 is sent as 6499.
            ViewModel?.SetColorTemperatureValue((int)ColorTemperatureSlider.Value);
        }

        private void VolumeSlider_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            ViewModel?.AudioChangeCommand.Execute(null);
        }
    }
}
