namespace Brireria.Core.Program.Model.Data;

/// <summary>
/// Implicit values are Common 0 and JtProgram 1. Reordering swaps them.
/// Other parts name the two kinds otherwise (each picks them by "is JT"); those names follow the kind
/// they stand for, so ToString() keeps the first name. AiImageText and the system programs are kinds
/// of their own that this program never makes.
/// </summary>
public enum ProgramType
{
    Common,
    Normal = Common,
    Playlist = Common,
    Edit = Common,
    UserLocal = Common,
    JtProgram,
    Jt = JtProgram,
    Program = JtProgram,
    JtDiscolor = JtProgram,
    LIST = JtProgram,
    Advertise = JtProgram,
    ThirdParty = JtProgram,
    AiImageText,
    SystemDefault,
    SystemMonitor,
    SystemVideo,
    SystemEnv,
    SystemLineItem
}
