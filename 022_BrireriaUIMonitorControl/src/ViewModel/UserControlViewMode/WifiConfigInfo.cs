/*
 * Holds one Wi-Fi access point entry for display. It turns a name, a lock flag, a signal level,
 * security text and an AccessPointState into bindable text, images and three visibility flags. The
 * detailed constructor fills all of these from resource lookups. Afterwards, setting State
 * recomputes only the visibility flags; StateMsg and SignalLevelImg keep their constructor values.
 * Every public property raises change notification through SetProperty.
 */
using brireria.Core.Device.Control.NetWork;
using Brireria.Base.Log;
using Brireria.Base.Uitls.Models;
using Brireria.Base.Utils.Helper;
using System.Runtime.CompilerServices;
using System.Windows.Media;

namespace Brireria.UI.MonitorControl.ViewModel.UserControlViewMode
{
    /// <summary>
    /// 网络配置UI数据类
    /// </summary>
    public class WifiConfigInfo : ViewModelBase
    {
        #region property && filed
        private string _sn;
        private string _name;
        private ImageSource _lockImg;
        private ImageSource _settingImg;
        private int _signalLevel;
        private ImageSource _signalLevelImg;
        private bool _connectedVisibility;
        private bool _connectingVisibility;
        /// <summary>
        /// Holds security text with each ':' replaced by ','. It stays null if no security text was
        /// given.
        /// </summary>
        private string _security;
        private bool _configuredVisibility;
        private AccessPointState _state;
        private string _stateMsg;

        public string Security
        {
            get { return _security; }
            set { SetProperty(ref _security, value); }
        }

        public string Name
        {
            get { return _name; }
            set { SetProperty(ref _name, value); }
        }

        public ImageSource LockImg
        {
            get { return _lockImg; }
            set { SetProperty(ref _lockImg, value); }
        }

        public int SignalLevel
        {
            get { return _signalLevel; }
            set { SetProperty(ref _signalLevel, value); }
        }

        public ImageSource SignalLevelImg
        {
            get { return _signalLevelImg; }
            set { SetProperty(ref _signalLevelImg, value); }
        }
  

        public bool ConnectedVisibility
        {
            get { return _connectedVisibility; }
            set { SetProperty(ref _connectedVisibility, value); }
        }

        public bool ConnectingVisibility
        {
            get { return _connectingVisibility; }
            set { SetProperty(ref _connectingVisibility, value); }
        }

        public bool ConfiguredVisibility
        {
            get { return _configuredVisibility; }
            set { SetProperty(ref _configuredVisibility, value); }
        }

        public AccessPointState State
        {
            get { return _state; }
            // JugeWifiState runs before _state is stored, so the flag notifications fire ahead of
            // State's own notification. Only the flags follow the new state; the status text and
            // signal image are not refreshed here.
            set { 
                
                JugeWifiState(value);
                SetProperty(ref _state, value);
            }
        }
        /// <summary>
        /// 提供给UI显示的 状态文字
        /// </summary>
        public string StateMsg
        {
            get { return _stateMsg; }
            set { SetProperty(ref _stateMsg, value); }
        }
        #endregion

        /// <summary>
        /// Leaves every field at its default: no images, no text and all visibility flags false.
        /// </summary>
        public WifiConfigInfo()
        {

        }

        /// <summary>
        /// The parameter _signalLevel shadows the field of the same name. The assignment below
        /// therefore reads the argument and stores it through the SignalLevel property.
        /// </summary>
        public WifiConfigInfo(string name, string locked, int _signalLevel, string security, AccessPointState state)
        {
            Name = name;
            SignalLevel = _signalLevel;
            // Security is written to the field directly, so no change notification is raised. For
            // example, "WPA:WPA2" becomes "WPA,WPA2".
            if (!string.IsNullOrEmpty(security))
            {
                _security = security?.Replace(':', ',');
            }
            // _state is set directly, which bypasses the State setter. That is why the visibility
            // flags are computed explicitly by the JugeWifiState call below.
            _state = state;
            ConverStateToShow(state);
            JugeWifiState(state);
            UpdateLockStateImg(locked);
            // This passes the stored level together with the same state, so an
            // authentication-failure state selects the alternate image set.
            UpdateSignalIntensityImg(SignalLevel, state);

        }

        /// <summary>
        /// Looks up localized text for each listed state and stores it in StateMsg. A state not in
        /// the switch leaves StateMsg as an empty string. Because the lookup is concatenated onto
        /// an empty string, a null resource also yields an empty string rather than null.
        /// </summary>
        private string ConverStateToShow(AccessPointState state)
        {
            string stateString = "";
            switch (state)
            {
                case AccessPointState.Idle:
                    {
                        stateString += ResourceDictionaryManager.GetResource("ScreenCtl_WifiConfig_Idle");
                    }
                    break;
                case AccessPointState.Configured:
                    {
                        stateString += ResourceDictionaryManager.GetResource("ScreenCtl_WifiConfig_Configured");
                    }
                    break;
                case AccessPointState.Connecting:
                    {
                        stateString += ResourceDictionaryManager.GetResource("ScreenCtl_WifiConfig_Connecting");
                    }
                    break;
                case AccessPointState.Authenticating:
                    {
                        stateString += ResourceDictionaryManager.GetResource("ScreenCtl_WifiConfig_Authoring");
                    }
                    break;
                case AccessPointState.ObtainingIpAddress:
                    {
                        stateString += ResourceDictionaryManager.GetResource("ScreenCtl_WifiConfig_ObtainingIpAddress");
                    }
                    break;
                case AccessPointState.Connected:
                    {
                        stateString += ResourceDictionaryManager.GetResource("ScreenCtl_WifiConfig_Connected");
                    }
                    break;
                case AccessPointState.AuthenticationFailedPassword:
                    {
                        stateString += ResourceDictionaryManager.GetResource("ScreenCtl_WifiConfig_PasswordError");
                    }
                    break;
                case AccessPointState.AuthenticationFailedOther:
                    {
                        stateString += ResourceDictionaryManager.GetResource("ScreenCtl_WifiConfig_OtherFailed");
                    }
                    break;
                case AccessPointState.Disconnected:
                    {
                        stateString += ResourceDictionaryManager.GetResource("ScreenCtl_WifiConfig_Disconnected");
                    }
                    break;
                case AccessPointState.Disconnecting:
                    {
                        stateString += ResourceDictionaryManager.GetResource("ScreenCtl_WifiConfig_Disconnecting");
                    }
                    break;
            }
            StateMsg = stateString;
            return stateString ?? "";
        }

        /// <summary>
        /// 通过Manager获取锁状态图片资源
        /// </summary>
        /// <param name="locked">是否锁</param>
        private void UpdateLockStateImg(string locked)
        {
            // Any non-empty locked string, whatever its content, requests the lock image. A null
            // or empty string, or a lookup that returns null, sets LockImg to null.
            if (!string.IsNullOrEmpty(locked))
            {
                var lockimg = ResourceDictionaryManager.GetResourceObj<ImageSource>("Device_NetworkWIFILock", null);
                if (lockimg != null)
                {
                    LockImg = lockimg;
                    return;
                }
            }
            LockImg = null;
        }
        /// <summary>
        /// 通过Manager获取信号强度图片资源
        /// </summary>
        /// <param name="signalLevel">信号强度等级</param>
        /// <param name="state">状态</param>
        private void UpdateSignalIntensityImg(int signalLevel, AccessPointState state)
        {
            // Both authentication-failure states use the "A" image set. Every other state falls
            // through to the plain set below.
            if (state == AccessPointState.AuthenticationFailedOther || state == AccessPointState.AuthenticationFailedPassword)
            {
                NLogHelper.LogDebug("显示异常情况图标："+ state.ToString() + " ；信号强度等级：" + signalLevel.ToString());

                // Levels 0 to 4 each map to their own image. Any other value, such as -1 or 5,
                // falls back to the level-0 image of this set.
                switch (signalLevel)
                {
                    case 0:
                        SignalLevelImg = ResourceDictionaryManager.GetResourceObj<ImageSource>("Device_NetworkWIFIStateA0");
                        return;
                    case 1:
                        SignalLevelImg = ResourceDictionaryManager.GetResourceObj<ImageSource>("Device_NetworkWIFIStateA1");
                        return;
                    case 2:
                        SignalLevelImg = ResourceDictionaryManager.GetResourceObj<ImageSource>("Device_NetworkWIFIStateA2");
                        return;
                    case 3:
                        SignalLevelImg = ResourceDictionaryManager.GetResourceObj<ImageSource>("Device_NetworkWIFIStateA3");
                        return;
                    case 4:
                        SignalLevelImg = ResourceDictionaryManager.GetResourceObj<ImageSource>("Device_NetworkWIFIStateA4");
                        return;
                    default:
                        SignalLevelImg = ResourceDictionaryManager.GetResourceObj<ImageSource>("Device_NetworkWIFIStateA0");
                        return;
                }
            }
            // The normal set uses the same 0-to-4 mapping and the same level-0 fallback for
            // out-of-range values.
            switch (signalLevel)
            {
                case 0:
                    SignalLevelImg = ResourceDictionaryManager.GetResourceObj<ImageSource>("Device_NetworkWIFIState0");
                    return;
                case 1:
                    SignalLevelImg = ResourceDictionaryManager.GetResourceObj<ImageSource>("Device_NetworkWIFIState1");
                    return;
                case 2:
                    SignalLevelImg = ResourceDictionaryManager.GetResourceObj<ImageSource>("Device_NetworkWIFIState2");
                    return;
                case 3:
                    SignalLevelImg = ResourceDictionaryManager.GetResourceObj<ImageSource>("Device_NetworkWIFIState3");
                    return;
                case 4:
                    SignalLevelImg = ResourceDictionaryManager.GetResourceObj<ImageSource>("Device_NetworkWIFIState4");
                    return;
                default:
                    SignalLevelImg = ResourceDictionaryManager.GetResourceObj<ImageSource>("Device_NetworkWIFIState0");
                    return;
            }
        }

        /// <summary>
        /// 随着 state 状态变化
        /// </summary>
        public void JugeWifiState(AccessPointState state)
        {
            switch (state)
            {
                //只显示已连接
                case AccessPointState.Connected:
                    {
                        ConnectedVisibility = true;
                        ConnectingVisibility = false;
                        ConfiguredVisibility = false;
                    }
                    break;
                //只显示正在连接后的 3 状态之一 
                case AccessPointState.Connecting:
                // Authenticating and ObtainingIpAddress are grouped with Connecting, so the UI
                // cannot tell these three stages apart by the flags. It can only tell them apart
                // by StateMsg.
                case AccessPointState.Authenticating:
                case AccessPointState.ObtainingIpAddress:
                    {
                        ConnectingVisibility = true;
                        ConnectedVisibility = false;
                        ConfiguredVisibility = false;
                    }
                    break;
                //只显示已配置
                case AccessPointState.Configured:
                    {
                        ConfiguredVisibility = true;
                        ConnectedVisibility = false;
                        ConnectingVisibility = false;
                    }
                    break;
                default:
                    {
                        ConnectedVisibility = false;
                        ConnectingVisibility = false;
                        ConfiguredVisibility = false;
                    }
                    break;
            }
        }
    }
}
