/*
 * Bindable view model for one relay. Its open and close commands are assigned from outside, and
 * the selected label is written into the relay's OnePowerInfo.
 */
using System.Windows.Input;
using Brireria.Base.Uitls.Models;
using Brireria.Base.Utils.Helper;
using Brireria.Core.Device.Control.Power.Model;
using Brireria.UI.MonitorControl.Models;

namespace Brireria.UI.MonitorControl.ViewModel.ExternalDevice
{
    /// <summary>
    /// 多功能卡上的一路继电器：开关命令与标签。选“未分组”时标签为空。
    /// </summary>
    public class MFNRelayVM : ViewModelBase
    {
        private ComboBoxMenuItem _selectedMenuItem;

        public OnePowerInfo OnePower { get; set; }

        public int PortIndex { get; set; }

        public int ConnectIndex { get; set; }

        public ICommand OpenCommand { get; set; }

        public ICommand CloseCommand { get; set; }

        public ComboBoxMenuItem SelectedMenuItem
        {
            get => _selectedMenuItem;
            set
            {
                if (SetProperty(ref _selectedMenuItem, value) && value != null && OnePower != null)
                {
                    // A name matching the localized ungrouped text stores an empty Type, and any
                    // other name is stored as is. A null item, a missing OnePower or an unchanged
                    // selection writes nothing.
                    OnePower.Type = value.Name == ResourceDictionaryManager.GetResource("Control_MFN_Grid_DefaultLabel_UnGroup") ? string.Empty : value.Name;
                }
            }
        }
    }
}
