namespace Brireria.Core.Program.Model.Data;

/// <summary>
/// Implicit values are Common 0 and JtProgram 1. Reordering swaps them.
/// </summary>
public enum ProgramType
{
    Common,
    JtProgram
}
