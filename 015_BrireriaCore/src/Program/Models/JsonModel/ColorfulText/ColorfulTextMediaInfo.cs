namespace Brireria.Core.Program.Models.JsonModel.ColorfulText
{
    public class ColorfulTextMediaInfo
    {
    }
}
