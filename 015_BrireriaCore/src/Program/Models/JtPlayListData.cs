using Brireria.Core.Program.Model.Data;

namespace Brireria.Core.Program.Models
{
    /// <summary>
    /// JT（交通诱导屏）协议节目
    /// </summary>
    public class JtPlayListData : PlayListData
    {
        /// <summary>
        /// 下发到设备的节目号（有效值从 1 开始）
        /// </summary>
        public int JTProgramId { get; set; }

        /// <summary>
        /// 是否局部更新
        /// </summary>
        public bool IsPartialUpdate { get; set; }

        /// <summary>
        /// 局部更新时代替节目号下发的编号
        /// </summary>
        public int PartialUpdateID { get; set; }

        /// <summary>
        /// 库中 JTProgramId 列已回填（≥1）时以其为准；-1 为待回填，保留 JSON 中的值
        /// </summary>
        public void ApplyJtProgramIdFromDatabase(int jtProgramId)
        {
            if (jtProgramId >= 1)
            {
                JTProgramId = jtProgramId;
            }
        }
    }
}
