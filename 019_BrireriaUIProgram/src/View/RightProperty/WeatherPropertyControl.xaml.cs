/*
 * Connects the weather panel to its view model: play clicks and combo selection changes both run
 * DataChangedCommand, and sliders are truncated to integers. On Loaded, or whenever the view
 * model's SelectWidget changes, the panel hands disList to the view model. If media info exists
 * but no display items are set, it also fills in default display items.
 */
using Brireria.UI.Program.ViewModel.RightProperty.Weather;
using Brireria.UI.Program.ViewModel;
using Brireria.Core.Program.Models.Enums;
using System.Windows;
using System.Windows.Controls;

namespace Brireria.UI.Program.View.RightProperty;
/// <summary>
/// WeatherPropertyControl.xaml 的交互逻辑
/// </summary>
public partial class WeatherPropertyControl : UserControl
{
    public WeatherPropertyControl()
    {
        InitializeComponent();
        // The factory reuses this panel, so a widget it takes while already shown gets the
        // defaults as Loaded gives them.
        DataContextChanged += (_, e) =>
        {
            // Passes null for the event args because UserControl_Loaded never reads them.
            if (e.NewValue is WeatherPropertyControlViewModel vm)
                vm.PropertyChanged += (_, p) => { if (p.PropertyName == nameof(vm.SelectWidget)) UserControl_Loaded(this, null); };
        };
    }

    private void Slider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // A sender that isn't a Slider gives null here and is ignored.
        var s = sender as Slider;
        if (s != null)
        {
            s.Value = (int)s.Value;
        }

    }
    private void playStatic_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is WeatherPropertyControlViewModel vm)
            vm.DataChangedCommand.Execute(null);
    }
    private void ComboBoxControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (DataContext is WeatherPropertyControlViewModel vm)
            vm.DataChangedCommand.Execute(null);
    }
    private void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is not WeatherPropertyControlViewModel vm) return;
        if (vm.MediaInfo != null)
            vm.DisListControl = disList;
        vm.DisListControl = disList;
        // Defaults come from EnviromentDataViewModel.SetDefault for the Environmental type, varied
        // by vm.IsJt; existing items are kept.
        if (vm.MediaInfo != null && vm.DisplayItems== null)
        {
            vm.DisplayItems = null;
            vm.DisplayItems = EnviromentDataViewModel.SetDefault(MediaTypeEnum.Environmental, vm.IsJt);
        }

    }
}
