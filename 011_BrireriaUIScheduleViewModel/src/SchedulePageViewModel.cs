using System;
using Brireria.Bll.Model.Device;
using Brireria.UI.Common.ViewModel;
using Brireria.UI.Schedule.View;
using Brireria.UI.Schedule.ViewModel.LeftProgramList;

namespace Brireria.UI.Schedule.ViewModel
{
    /// <summary>
    /// 定时管理页面：左侧离线排期列表 ⇄ 右侧排期编辑控件（全局共用的 ScheduleEdit）。
    /// 列表选中的排期载入编辑器；选中设备时编辑器载入该设备可用的节目。
    /// </summary>
    public class SchedulePageViewModel : UiDeviceSelectedViewModel
    {
        private ScheduleEdit _scheduleEditControl;
        private Action _loginAction;

        public SchedulePageViewModel() : base(false)
        {
            LocalScheduleListDataContext = new LocalScheduleListUCViewModel();
            ScheduleEditControl = ScheduleEdit.Instance;
        }

        public LocalScheduleListUCViewModel LocalScheduleListDataContext { get; }

        public ScheduleEdit ScheduleEditControl
        {
            get => _scheduleEditControl;
            set
            {
                if (SetProperty(ref _scheduleEditControl, value))
                {
                    WireListToEditor();
                }
            }
        }

        private ScheduleEditViewModel EditViewModel => ScheduleEditControl?.DataContext as ScheduleEditViewModel;

        /// <summary>
        /// 设备密码或签名错误时发布改为登录
        /// </summary>
        public void SetAction(Action loginAction)
        {
            _loginAction = loginAction;
            if (EditViewModel != null)
            {
                EditViewModel.LoginAction = loginAction;
            }
        }

        public override void OnUnLoad()
        {
            // 离开页面时设备页与页面卸载都会调用，只处理一次
            if (!IsLoaded)
            {
                return;
            }

            base.OnUnLoad();
        }

        /// <summary>
        /// 切换设备时释放编辑器中旧设备的数据（离线排期列表保留各设备的选中记录）
        /// </summary>
        public void ReleaseDeviceResources()
        {
            EditViewModel?.ReleaseResources();
        }

        protected override void OnTreeItemSelectChanged(TreeItemModel model)
        {
            if (model is TreeDeviceItemModel device)
            {
                EditViewModel?.LoadPlaylist(device.DeviceModel);
            }
        }

        private void WireListToEditor()
        {
            var editViewModel = EditViewModel;
            if (editViewModel == null)
            {
                return;
            }

            editViewModel.LoginAction = _loginAction;
            LocalScheduleListDataContext.LoadEditPageAction = editViewModel.LoadParams;
            LocalScheduleListDataContext.RenameScheduleNameAction = editViewModel.LoadScheduleName;
        }
    }
}
