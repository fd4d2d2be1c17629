namespace Brireria.Core.Program.Models.JsonModel.Office
{
    public class OfficeData
    {
    }
}
