namespace Brireria.Core.Program.Models.JsonModel.USBProgram
{
    public class ProgramInfo
    {
    }
}
