namespace Brireria.Core.Program.Model.Data;

public static class ProgramTypeExtensions
{
    /// <summary>
    /// 是否 JT 协议节目
    /// </summary>
    public static bool IsJtProgram(this ProgramType programType)
    {
        return programType == ProgramType.JtProgram;
    }
}
