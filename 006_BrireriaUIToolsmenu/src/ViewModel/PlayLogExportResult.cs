using Brireria.Core.Device.DownLoadLog.PlayLog;

namespace Brireria.UI.Toolsmenu.ViewModel
{
    /// <summary>
    /// 播放日志导出对话框确认的内容
    /// </summary>
    public class PlayLogExportResult
    {
        public DateTime StartDate { get; set; }

        public DateTime EndDate { get; set; }

        public PlayLogExportFormat ExportFormat { get; set; }

        /// <summary>起止日期之间（含两端）的每一天，yyyy-MM-dd</summary>
        public List<string> DatesInRange { get; set; } = new List<string>();

        /// <summary>设备上播放日志所在目录</summary>
        public string BaseUrl { get; set; }

        public string SaveFolder { get; set; }
    }
}
