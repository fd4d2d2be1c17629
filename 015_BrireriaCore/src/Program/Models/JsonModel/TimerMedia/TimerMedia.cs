namespace Brireria.Core.Program.Models.JsonModel.TimerMedia
{
    public class TimerMedia
    {
    }
}
