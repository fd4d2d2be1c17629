/*
 * Drag and edit actions; Add is 0 and the default, and Unknown is 4.
 */
namespace Brireria.Core.Program.Models.Enums
{
   public enum DragTypeEnum
    {
        Add,
        Edit,
        UpdownDrag,
        HorDrag,
        Unknown
    }
}
