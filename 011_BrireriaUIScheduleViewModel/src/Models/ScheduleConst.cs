using System;
using Brireria.Core.Program.Model.Data;

namespace Brireria.UI.Schedule.Models
{
    /// <summary>
    /// 排期界面共用的回调
    /// </summary>
    public static class ScheduleConst
    {
        /// <summary>
        /// 排期数据（大小、更新时间）保存后调用；只保存一个处理方法，由离线排期列表设置
        /// </summary>
        public static Action<ScheduleData> ScheduleDataChanged { get; set; }
    }
}
