namespace Brireria.Core.Program.Model.Data;

/// <summary>
/// Implicit values are Common 0 and JtProgram 1. Reordering swaps them.
/// </summary>
public enum ProgramType
{
    Common,
    JtProgram,

    // Names other parts use for the same two kinds: each picks them by "is JT".
    Normal = Common,
    Playlist = Common,
    Edit = Common,
    Jt = JtProgram,
    Program = JtProgram,
    JtDiscolor = JtProgram
}
