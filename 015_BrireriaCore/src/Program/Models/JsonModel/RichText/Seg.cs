namespace Brireria.Core.Program.Models.JsonModel.RichText
{
    public class Seg
    {
    }
}
