namespace Brireria.UI.MonitorControl.ViewModel.Home
{
    /// <summary>
    /// 设置页通知所在详情页更新按钮/状态；为 null 的项不改变
    /// </summary>
    public class MonitorHomeSettingUpdateInfo
    {
        /// <summary>
        /// 是否显示“应用”按钮
        /// </summary>
        public bool? IsShowApplyBtn { get; set; }

        /// <summary>
        /// 是否显示“回读”按钮
        /// </summary>
        public bool? IsShowReadBackBtn { get; set; }
    }
}
