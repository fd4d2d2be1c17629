namespace Brireria.Core.Program.Models.JsonModel.AnalogClockMedia
{
    public class AnalogClock
    {
    }
}
