using Brireria.Core.AiBeautify.Model;

namespace Brireria.Bll.Interface.AiBeautify
{
    /// <summary>
    /// AI 美化页状态（数据库行的只读视图）
    /// </summary>
    public sealed class AiBeautifyPageDto
    {
        public string PlayListUuid { get; init; }

        public string PageUuid { get; init; }

        public BeautifyStatus BeautifyStatus { get; init; }

        /// <summary>0/1 是否可恢复原页</summary>
        public int CanRevertToOriginal { get; init; }

        public string TaskId { get; init; }

        /// <summary>整页美化图 MD5</summary>
        public string PageImageMd5 { get; init; }
    }
}
