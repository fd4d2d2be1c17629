/*
 * Holds one multifunction card's port and cascade indexes, its display name and the view models of
 * its relays and sensors. Both collections are created with the object, and only their contents
 * change.
 */
using System.Collections.ObjectModel;

namespace Brireria.UI.MonitorControl.ViewModel.ExternalDevice
{
    /// <summary>
    /// 一张多功能卡（按发送卡网口与级联序号定位）：其继电器与校正传感器
    /// </summary>
    public class MFNModel
    {
        public int PortIndex { get; set; }

        public int ConnectIndex { get; set; }

        public string Name { get; set; }

        public ObservableCollection<MFNRelayVM> RelayVMs { get; } = new ObservableCollection<MFNRelayVM>();

        public ObservableCollection<MFNSensorVM> SensorVMs { get; } = new ObservableCollection<MFNSensorVM>();
    }
}
