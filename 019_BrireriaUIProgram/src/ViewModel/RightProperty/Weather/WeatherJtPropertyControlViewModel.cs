/*
 * Weather property view model that only sets IsJt to true when constructed.
 */
using Brireria.UI.Program.ViewModel.RightProperty.Weather;

namespace Brireria.UI.Program.ViewModel.RightProperty.Weather;

public class WeatherJtPropertyControlViewModel : WeatherPropertyControlViewModel
{
    public WeatherJtPropertyControlViewModel()
    {
        IsJt = true;
    }
}
