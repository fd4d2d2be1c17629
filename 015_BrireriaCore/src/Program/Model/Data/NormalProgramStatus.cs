/*
 * Program run states; PAUSE is 0, so a default value means PAUSE.
 */
namespace Brireria.Core.Program.Model.Data;

public enum NormalProgramStatus
{
    PAUSE,
    STOP,
    NORMAL
}
