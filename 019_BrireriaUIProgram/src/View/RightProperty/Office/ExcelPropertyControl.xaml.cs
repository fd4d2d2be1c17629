/*
 * Loads the panel layout and keeps VolumeSlider on whole numbers.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace Brireria.UI.Program.View.RightProperty.Office;
/// <summary>
/// ExcelPropertyControl.xaml 的交互逻辑
/// </summary>
public partial class ExcelPropertyControl : UserControl
{
    public ExcelPropertyControl()
    {
        InitializeComponent();
    }
    private void Slider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // Truncates toward zero, so 3.7 becomes 3; the re-raised ValueChanged then finds an
        // integer and stops.
        this.VolumeSlider.Value = (int)VolumeSlider.Value;
    }
}
