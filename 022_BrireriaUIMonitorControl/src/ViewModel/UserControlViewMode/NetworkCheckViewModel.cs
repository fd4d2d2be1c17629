/*
 * Holds the address being checked and a status code that StatusText turns into text. Status
 * updates from outside arrive through CurrentStatusAction on the UI dispatcher.
 */
using System.Windows;
using Brireria.Base.Uitls.Models;
using Brireria.Base.Utils.Helper;

namespace Brireria.UI.MonitorControl.ViewModel.UserControlViewMode
{
    /// <summary>
    /// 网络检测窗口：检测地址与设备的联网状态（NetState 的 NetworkType，-1 为尚未收到）。
    /// 窗口打开期间状态变化经 CurrentStatusAction 传入。
    /// </summary>
    public class NetworkCheckViewModel : ViewModelBase
    {
        private int _status = -1;
        private string _address;

        public NetworkCheckViewModel()
        {
            // Moves each update onto the UI thread; if there is no Application, the update is
            // dropped.
            CurrentStatusAction = status => Application.Current?.Dispatcher.InvokeAsync(() => SetStatus(status));
        }

        public Action<int> CurrentStatusAction { get; }

        /// <summary>
        /// 检测地址的类型（0 用户地址，2 云平台）
        /// </summary>
        public int Type { get; private set; }

        public string Address
        {
            get => _address;
            private set => SetProperty(ref _address, value);
        }

        /// <summary>
        /// 联网状态的文字：1 有线、2 Wi-Fi、3 4G 为已联网，其余为未联网
        /// </summary>
        public string StatusText => _status switch
        {
            1 => ResourceDictionaryManager.GetResource("Control_NetWorkWiredConnected"),
            2 => ResourceDictionaryManager.GetResource("Control_NetWorkWifiConnected"),
            3 => "4G",
            _ => ResourceDictionaryManager.GetResource("Monitor_WireDisConnected"),
        };

        public void SetStatus(int status)
        {
            // StatusText is computed, so its change is raised by hand here. Example: status 2
            // shows the Wi-Fi connected text, while -1 or 0 shows disconnected.
            _status = status;
            RaisePropertyChanged(nameof(StatusText));
        }

        public void SetNetworkCheckInfo(int type, string address)
        {
            // Type raises no change notification, unlike Address.
            Type = type;
            Address = address;
        }
    }
}
