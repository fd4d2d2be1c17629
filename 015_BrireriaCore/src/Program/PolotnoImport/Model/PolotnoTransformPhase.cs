/*
 * Names the stages of a Polotno import, declared from Parse through Complete.
 */
namespace Brireria.Core.Program.PolotnoImport.Model
{
    public enum PolotnoTransformPhase
    {
        Parse,
        Validate,
        Fonts,
        Media,
        Convert,
        Serialize,
        Scale,
        Persist,
        Complete
    }
}
