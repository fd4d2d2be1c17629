using System;
using Brireria.UI.Common.Component.Lifecycle;
using Brireria.UI.Schedule.ViewModel;

namespace Brireria.UI.Schedule.View
{
    /// <summary>
    /// 排期编辑控件（全局一个，由当前的定时管理页面使用），DataContext 为 ScheduleEditViewModel。
    /// </summary>
    public partial class ScheduleEdit : LifecycleUserControl
    {
        private static readonly Lazy<ScheduleEdit> LazyInstance = new Lazy<ScheduleEdit>(() => new ScheduleEdit());

        public static ScheduleEdit Instance => LazyInstance.Value;

        public static bool IsInstanceCreated => LazyInstance.IsValueCreated;

        /// <summary>
        /// 没有节目时提示框确定后跳到节目页面
        /// </summary>
        public Action SkipProgramPage { get; set; }

        private ScheduleEdit()
        {
            InitializeComponent();
            DataContext = new ScheduleEditViewModel(() => SkipProgramPage?.Invoke());
        }
    }
}
