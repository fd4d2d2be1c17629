/*
 * Logs the end of an import or export and shows one result box, whose text key is built from the
 * operation name and the error code.
 */
using Brireria.Base.Log;
using Brireria.Base.Utils.Helper;
using Brireria.UI.Common.Enum;
using Brireria.UI.Common.View;

namespace Brireria.Bll.ProgramScheduleCommon
{
    /// <summary>
    /// 导入导出结束后的状态提示：成功、取消或按错误码给出失败原因。
    /// </summary>
    public sealed class ExceptionStateControl
    {
        public static ExceptionStateControl Instance { get; } = new();

        private ExceptionStateControl()
        {
        }

        /// <summary>
        /// operation 为 <see cref="ProgressHelper"/> 中的名称；owner 为提示居中的窗口（为空时用主窗口）。
        /// </summary>
        public Task Show(object owner, string sn, string name, string operation, ExportErrorCode errorCode)
        {
            NLogHelper.LogInfo(LogModuleType.ImportExport, $"{operation} 结束 sn={sn} name={name} code={errorCode}");
            // Example: Export with SpaceNotEnough looks up Program_Export_Failed_NotEnoughSpace.
            // Cancel shows a warning, and any unlisted code falls back to the generic failed text
            // as an error.
            var (key, type) = errorCode switch
            {
                ExportErrorCode.Success => ($"Program_{operation}_SuccessTip", ResultType.Success),
                ExportErrorCode.Cancel => ($"Program_{operation}_Failed_Cancel", ResultType.Warning),
                ExportErrorCode.SpaceNotEnough => ($"Program_{operation}_Failed_NotEnoughSpace", ResultType.Error),
                _ => ($"Program_{operation}_Failed", ResultType.Error),
            };
            // An owner that is not a UIElement is passed as null.
            ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource(key), type, owner: owner as System.Windows.UIElement);
            return Task.CompletedTask;
        }
    }
}
