/*
 * Aspect ratio choices; As4_3 is set to 2, leaving 1 unused.
 */
namespace Brireria.Core.Program.Models.Enums;

public enum AspectRatioEnum
{
    /// <summary>
    /// 初始状态
    /// </summary>
    AsInit,
    As4_3 = 2,
    As16_9,
    AsCustom,
}
