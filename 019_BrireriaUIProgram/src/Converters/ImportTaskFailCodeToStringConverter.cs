/*
 * Maps an import-from-device failure code to display text, using one resource key for every real
 * failure.
 */
using Brireria.Base.Utils.Helper;
using Brireria.Core.ProgramImport.Model;

namespace Brireria.UI.Program.Converters
{
    /// <summary>
    /// 从设备导入节目的失败码转提示文本：无失败码（或无任务）为空串，其余为“导入失败，请重试”
    /// </summary>
    public static class ImportTaskFailCodeToStringConverter
    {
        public static string GetLocalizedMessage(ProgramImportFromDeviceFailCode? failCode)
        {
            // A null code (no task) or None gives empty text, so nothing is shown.
            if (failCode is null or ProgramImportFromDeviceFailCode.None)
            {
                return string.Empty;
            }

            return ResourceDictionaryManager.GetResource("Program_Import_Failed_Retry");
        }
    }
}
