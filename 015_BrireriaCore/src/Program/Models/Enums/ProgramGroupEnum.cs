/*
 * Two groups: Recommended and programGroup alias Current (0), and Others aliases Other (1).
 */
namespace Brireria.Core.Program.Models.Enums
{
   public enum ProgramGroupEnum
    {
        /// <summary>
        /// 播放节目
        /// </summary>
        Current,
        Recommended = Current,
        programGroup = Current,
        /// <summary>
        /// 未播放节目
        /// </summary>
        Other,
        Others = Other,
    }
}
