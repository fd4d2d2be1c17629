namespace Brireria.Core.Program.Models.JsonModel.RSS
{
    public class RssMediaInfo
    {
    }
}
