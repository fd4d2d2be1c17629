/*
 * Loads the layout and truncates VolumeSlider to whole numbers.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace Brireria.UI.Program.View.RightProperty;
/// <summary>
/// VideoPropertyControl.xaml 的交互逻辑
/// </summary>
public partial class VideoPropertyControl : UserControl
{
    public VideoPropertyControl()
    {
        InitializeComponent();
    }
    private void Slider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // For example, 45.8 becomes 45; the resulting second ValueChanged sees an integer and does
        // nothing.
        VolumeSlider.Value = (int)VolumeSlider.Value;
    }
}
