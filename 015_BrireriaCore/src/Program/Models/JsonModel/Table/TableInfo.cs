namespace Brireria.Core.Program.Models.JsonModel.Table
{
    public class TableInfo
    {
    }
}
