/*
 * Gathers the language resource keys this module uses as string constants. Each constant's value
 * equals its own name through nameof, so code can refer to a key without typing its text, and
 * renaming a constant changes its value with it. Callers turn a key into display text with the
 * GetResource extension, as RunRecordDisplayItem does for run record types and task results. A
 * constant only works if the same key exists in the language dictionaries.
 */
namespace Brireria.UI.MonitorControl
{
    /// <summary>
    /// 语言资源的键名（UI.Resource 语言字典中的 x:Key），以常量方式引用，值即其名称
    /// </summary>
    public static class ResourceKey
    {
        /// <summary>
        /// Status texts for an alarm record that has or has not recovered.
        /// </summary>
        public const string AlertRecord_Status_Recovered = nameof(AlertRecord_Status_Recovered);
        public const string AlertRecord_Status_Unrecovered = nameof(AlertRecord_Status_Unrecovered);
        /// <summary>
        /// Column headings and the empty-list message for the device error log.
        /// </summary>
        public const string DeviceErrorLog_AlarmTime = nameof(DeviceErrorLog_AlarmTime);
        public const string DeviceErrorLog_EmptyMessage = nameof(DeviceErrorLog_EmptyMessage);
        public const string DeviceErrorLog_RecoveryTime = nameof(DeviceErrorLog_RecoveryTime);
        public const string DeviceErrorLog_Source = nameof(DeviceErrorLog_Source);
        /// <summary>
        /// Texts for exporting device logs, covering the log kinds, the index column, choosing a
        /// save path, progress, completion, failure, opening the result and the no-data case.
        /// </summary>
        public const string DeviceLog_Export_AlarmLog = nameof(DeviceLog_Export_AlarmLog);
        public const string DeviceLog_Export_Column_Index = nameof(DeviceLog_Export_Column_Index);
        public const string DeviceLog_Export_Completed_View = nameof(DeviceLog_Export_Completed_View);
        public const string DeviceLog_Export_Exporting = nameof(DeviceLog_Export_Exporting);
        public const string DeviceLog_Export_Failed = nameof(DeviceLog_Export_Failed);
        public const string DeviceLog_Export_NoData = nameof(DeviceLog_Export_NoData);
        public const string DeviceLog_Export_OpenFailed = nameof(DeviceLog_Export_OpenFailed);
        public const string DeviceLog_Export_OperationLog = nameof(DeviceLog_Export_OperationLog);
        public const string DeviceLog_Export_SelectSavePath = nameof(DeviceLog_Export_SelectSavePath);
        public const string DeviceLog_Export_Title = nameof(DeviceLog_Export_Title);
        public const string DeviceLog_Export_WritingToFile = nameof(DeviceLog_Export_WritingToFile);
        /// <summary>
        /// Messages for the device operation log when it has no records, when the device does not
        /// support it and when the device needs a version update.
        /// </summary>
        public const string DeviceOperationLog_EmptyMessage = nameof(DeviceOperationLog_EmptyMessage);
        public const string DeviceOperationLog_NotSupport = nameof(DeviceOperationLog_NotSupport);
        public const string DeviceOperationLog_VersionNeedUpdate = nameof(DeviceOperationLog_VersionNeedUpdate);
        /// <summary>
        /// Messages for a device that is offline or that reports a device or program error.
        /// </summary>
        public const string Device_DeviceError = nameof(Device_DeviceError);
        public const string Device_NotOnline = nameof(Device_NotOnline);
        public const string Device_ProgramError = nameof(Device_ProgramError);
        /// <summary>
        /// Title for confirmation dialogs.
        /// </summary>
        public const string DialogTitle_Confirm = nameof(DialogTitle_Confirm);
        /// <summary>
        /// Filter labels, including the "all" choices for record type and result.
        /// </summary>
        public const string Filter_Type = nameof(Filter_Type);
        /// <summary>
        /// Format strings for the operation log's page size and total count text.
        /// </summary>
        public const string OperationLog_PageSizeFormat = nameof(OperationLog_PageSizeFormat);
        public const string OperationLog_TotalCountFormat = nameof(OperationLog_TotalCountFormat);
        public const string RecordTypes_All = nameof(RecordTypes_All);
        public const string Result_All = nameof(Result_All);
        /// <summary>
        /// Column headings of the run record grid.
        /// </summary>
        public const string RunRecord_Column_ExecutionContent = nameof(RunRecord_Column_ExecutionContent);
        public const string RunRecord_Column_ExecutionType = nameof(RunRecord_Column_ExecutionType);
        public const string RunRecord_Column_Result = nameof(RunRecord_Column_Result);
        /// <summary>
        /// Keys for run record categories 100 to 111. RunRecordDisplayItem builds these names at
        /// run time from the category number and does not reference the constants, so renaming a
        /// constant here does not change that lookup.
        /// </summary>
        public const string RunRecord_Type_100 = nameof(RunRecord_Type_100);
        public const string RunRecord_Type_101 = nameof(RunRecord_Type_101);
        public const string RunRecord_Type_102 = nameof(RunRecord_Type_102);
        public const string RunRecord_Type_103 = nameof(RunRecord_Type_103);
        public const string RunRecord_Type_104 = nameof(RunRecord_Type_104);
        public const string RunRecord_Type_105 = nameof(RunRecord_Type_105);
        public const string RunRecord_Type_106 = nameof(RunRecord_Type_106);
        public const string RunRecord_Type_107 = nameof(RunRecord_Type_107);
        public const string RunRecord_Type_108 = nameof(RunRecord_Type_108);
        public const string RunRecord_Type_109 = nameof(RunRecord_Type_109);
        public const string RunRecord_Type_110 = nameof(RunRecord_Type_110);
        public const string RunRecord_Type_111 = nameof(RunRecord_Type_111);
        /// <summary>
        /// Categories 112, 113 and 114 use these named keys instead of numbered ones, as chosen in
        /// RunRecordDisplayItem.Type.
        /// </summary>
        public const string RunRecord_Type_Brightness = nameof(RunRecord_Type_Brightness);
        public const string RunRecord_Type_ColorTemp = nameof(RunRecord_Type_ColorTemp);
        public const string RunRecord_Type_Volume = nameof(RunRecord_Type_Volume);
        /// <summary>
        /// Offline text for a screen.
        /// </summary>
        public const string Screen_Offline2 = nameof(Screen_Offline2);
        /// <summary>
        /// Result texts, which RunRecordDisplayItem uses for OperateResult 0 and 1.
        /// </summary>
        public const string TaskCenter_Completed = nameof(TaskCenter_Completed);
        public const string TaskCenter_Failed = nameof(TaskCenter_Failed);
        /// <summary>
        /// Column headings of the task center grid.
        /// </summary>
        public const string TaskCenter_Grid_Column_Content = nameof(TaskCenter_Grid_Column_Content);
        public const string TaskCenter_Grid_Column_Status = nameof(TaskCenter_Grid_Column_Status);
        public const string TaskCenter_Grid_Column_Time = nameof(TaskCenter_Grid_Column_Time);
    }
}
