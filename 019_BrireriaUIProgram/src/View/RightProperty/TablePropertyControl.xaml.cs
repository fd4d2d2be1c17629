/*
 * Loads the layout and keeps VolumeSlider at integer values.
 */
using System.Windows;
using System.Windows.Controls;

namespace Brireria.UI.Program.View.RightProperty;
/// <summary>
/// TablePropertyControl.xaml 的交互逻辑
/// </summary>
public partial class TablePropertyControl : UserControl
{
    
    public TablePropertyControl()
    {
        InitializeComponent();
    }

    private void Slider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // Truncation moves 2.6 to 2 and -2.6 to -2; the follow-up ValueChanged sees no change.
        VolumeSlider.Value = (int)VolumeSlider.Value;
    }
}
