/*
 * These operation names are built into the result-text keys, so changing a value changes which
 * resources are looked up.
 */
namespace Brireria.Bll.ProgramScheduleCommon
{
    /// <summary>
    /// 导入导出操作的名称（状态提示按它取文案，如 Program_Export_SuccessTip）
    /// </summary>
    public static class ProgressHelper
    {
        public const string Export = "Export";

        public const string Import = "Import";
    }
}
