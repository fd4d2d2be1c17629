namespace Brireria.Core.Program.ProgramCheck.Models
{
    /// <summary>
    /// Values are implicit, so add new members at the end to keep existing numbers stable.
    /// </summary>
    public enum PublishErrorType
    {
        OverSpec,
        UnSupportHDMI,
        UnSupportNoEnvironmentMedia,
        MediaNotExist,
        PageExistEmpty,
        WidgetExistEmpty,
        ScheduleProgramNotExist,
        HtmlAddressIsEmpty,
        StreamMediaAddressIsEmpty,
        RssAddressIsEmpty,
        OfficeAnalysisFailed,

        /// <summary>节目含 office 媒体且分析仍在进行中。</summary>
        OfficeAnalysisInProgress,
    }
}
