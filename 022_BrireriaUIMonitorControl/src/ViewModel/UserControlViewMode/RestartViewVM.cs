/*
 * Exposes two always-executable view commands that only forward to delegates the owning view
 * assigns. ReStartCommand invokes RestartAction, and EnterCommand asks NavigateAction to go to the
 * Power page.
 */
using System;
using Microsoft.Practices.Composite.Presentation.Commands;
using Brireria.Bll.Model.Device;
using Brireria.UI.Common.ViewModel;
using Brireria.UI.MonitorControl.Models;
using System.Windows.Input;


namespace Brireria.UI.MonitorControl.ViewModel.UserControlViewMode
{
    /// <summary>
    /// 重启页面ViewModel
    /// </summary>
    public class RestartViewVM : UiDeviceSelectedViewModel
    {
        #region property && field

        private ICommand _reStartCommand;

        /// <summary>
        /// The ??= creates the command on first read and returns that same instance afterwards, so
        /// bindings all share one object.
        /// </summary>
        public ICommand ReStartCommand => _reStartCommand ??= new DelegateCommand<object>(StartCommand, (arg) => { return true; });

        private ICommand _enterCommand;

        public ICommand EnterCommand => _enterCommand ??= new DelegateCommand<object>(JumpPage, (arg) => { return true; });

        /// <summary>
        /// The host assigns this before use; while it is null, JugeWifiState-style forwarding in
        /// JumpPage simply does nothing.
        /// </summary>
        public Action<EnterEnum> NavigateAction { get; set; }

        /// <summary>
        /// When this is null, executing ReStartCommand has no effect.
        /// </summary>
        public Action RestartAction { get; set; }

        #endregion

        #region constructor

        public RestartViewVM() : base(false)
        {
        }

        #endregion

        #region override UiDeviceSelectedViewModel

        protected override void OnTreeItemSelectChanged(TreeItemModel model)
        {

        }

        #endregion

        private void StartCommand(object obj)
        {
            RestartAction?.Invoke();
        }

        private void JumpPage(object obj)
        {
            NavigateAction?.Invoke(EnterEnum.Power);
        }
    }
}
