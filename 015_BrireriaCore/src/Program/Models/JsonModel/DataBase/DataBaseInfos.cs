namespace Brireria.Core.Program.Models.JsonModel.DataBase
{
    public class DataBaseInfos
    {
    }
}
