/*
 * Holds one media item's playback error as a plain data record: where it sits in a program page,
 * its media type, the device's codes, and the display text shown for it.
 */
using Brireria.Core.Program.Models.Enums;

namespace Brireria.UI.MonitorControl.Models
{
    /// <summary>
    /// 节目中一个素材的播放异常；State 与 ErrorCode 为设备上报的错误码
    /// </summary>
    public class ProgramAbnormalMode
    {
        /// <summary>
        /// 在本批上报中的序号，从 1 起
        /// </summary>
        public int Number { get; set; }

        public string Sn { get; set; }

        public string PageId { get; set; }

        public string PageName { get; set; }

        public string MediaId { get; set; }

        /// <summary>
        /// MediaType uses MediaTypeEnum from the program model enums imported above.
        /// </summary>
        public MediaTypeEnum MediaType { get; set; }

        public int State { get; set; }

        public int ErrorCode { get; set; }

        /// <summary>
        /// 异常素材类型的显示文本
        /// </summary>
        public string AbnormalTypeStr { get; set; }

        /// <summary>
        /// 异常说明的显示文本
        /// </summary>
        public string AbnormalDetailStr { get; set; }
    }
}
