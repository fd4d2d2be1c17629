namespace Brireria.Core.Program.Models.JsonModel.WeatherMedia.RealTimeMedia
{
    public class RealTimeMediaInfo
    {
    }
}
