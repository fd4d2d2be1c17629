/*
 * Timing modes: IMMEDIATELY is 0 and the default, TIMING 1, DELAYED 2.
 */
namespace Brireria.Core.Program.Model.Data;

public enum SpotsType
{
    IMMEDIATELY,
    TIMING,
    DELAYED
}
