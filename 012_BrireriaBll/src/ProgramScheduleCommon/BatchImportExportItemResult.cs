namespace Brireria.Bll.ProgramScheduleCommon
{
    /// <summary>
    /// 批量导入导出单个方案结果
    /// </summary>
    public sealed class BatchImportExportItemResult
    {
        /// <summary>
        /// 方案名称
        /// </summary>
        public string Name { get; init; } = string.Empty;

        /// <summary>
        /// 单个方案处理结果
        /// </summary>
        public BatchImportExportOutcome Outcome { get; init; }

        /// <summary>
        /// 失败原因
        /// </summary>
        public string ErrorMessage { get; init; }

        /// <summary>
        /// 导出失败错误码
        /// </summary>
        public ExportErrorCode? ErrorCode { get; init; }
    }
}
