/*
 * Exposes a bindable title string on top of the device-selection base view model, and deliberately
 * ignores device tree selection changes.
 */
using Brireria.UI.Common.ViewModel;

namespace Brireria.UI.MonitorControl.ViewModel.UserControlViewMode
{
    public class PlayerControlVM : UiDeviceSelectedViewModel
    {
        private string _titleInfo = "排期景区宣传";
        public string TitleInfo
        {
            get { return this._titleInfo; }
            set
            {
                this.SetProperty(ref _titleInfo, value, true);
            }
        }

        public PlayerControlVM() : base(false)
        {

        }

        /// <summary>
        /// The empty override means selecting a tree item leaves this view model's state untouched.
        /// </summary>
        protected override void OnTreeItemSelectChanged(Bll.Model.Device.TreeItemModel model)
        {
        }
    }
}
