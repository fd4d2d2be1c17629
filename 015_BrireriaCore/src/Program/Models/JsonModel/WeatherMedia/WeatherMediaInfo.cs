namespace Brireria.Core.Program.Models.JsonModel.WeatherMedia
{
    public class WeatherMediaInfo
    {
    }
}
