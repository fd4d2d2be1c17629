/*
 * View models for RF management and related device information: licence text, gateway board
 * identity, authorization state, the RF configuration and its per-feature sync filter. Each class
 * is a [DataContract] ViewModelBase, so Json.NET serializes only [JsonProperty] members. Setters
 * route through SetProperty, except RFManageInfo.Address and Channel, which are plain
 * auto-properties. RFManageInfo nests a SynchroEnable under the JSON key regulation and a
 * SyncStatus, and its constructor creates both.
 */
using Brireria.Base.Uitls.Models;
using Brireria.Base.Utils.Helper;
using Newtonsoft.Json;
using System.Runtime.Serialization;
using Brireria.Core.Device.Model.Device;

namespace Brireria.Core.Device.Control.TimeManager.Model
{
    /// <summary>
    /// Holds one licence string under the all-lowercase key licenceinfo, not the camel-case
    /// licenceInfo used by AuthorizationManageInfo.
    /// </summary>
    [DataContract]
    public class LicenceInfo : ViewModelBase
    {
        private string _licenceinfo;
        [JsonProperty("licenceinfo")]
        public string Licenceinfo
        {
            get { return _licenceinfo; }
            set { SetProperty(ref _licenceinfo, value); }
        }
    }
    /// <summary>
    /// Identity of a gateway board: status code, MAC, name and serial number, each stored exactly
    /// as received with no validation.
    /// </summary>
    [DataContract]
    public class HardwareInfo : ViewModelBase
    {
        private int _statusCode;
        [JsonProperty("statusCode")]
        public int StatusCode
        {
            get { return _statusCode; }
            set { SetProperty(ref _statusCode, value); }
        }

        /// <summary>
        /// 子模式时，网关C板卡的MAC地址
        /// </summary>
        private string _mac;
        /// <summary>
        /// 子模式时，网关C板卡的MAC地址
        /// </summary>
        [JsonProperty("mac")]
        public string Mac
        {
            get { return _mac; }
            set { SetProperty(ref _mac, value); }
        }

        /// <summary>
        /// 网关C板的名称
        /// </summary>
        private string _name;
        /// <summary>
        /// 网关C板的名称
        /// </summary>
        [JsonProperty("name")]
        public string Name
        {
            get { return _name; }
            set { SetProperty(ref _name, value); }
        }
        /// <summary>
        /// 序列号
        /// </summary>
        private string _sn;
        /// <summary>
        /// 序列号
        /// </summary>
        [JsonProperty("sn")]
        public string Sn
        {
            get { return _sn; }
            set { SetProperty(ref _sn, value); }
        }
    }
    /// <summary>
    /// Authorization state: status code, licence text and an overdue flag. OverDue defaults to
    /// false, so a payload without overDue reads as not overdue.
    /// </summary>
    [DataContract]
    public class AuthorizationManageInfo : ViewModelBase
    {
        /// <summary>
        /// 授权正常或异常
        /// </summary>
        private int _statusCode;
        /// <summary>
        /// 授权正常或异常
        /// </summary>
        [JsonProperty("statusCode")]
        public int StatusCode
        {
            get { return _statusCode; }
            set { SetProperty(ref _statusCode, value); }
        }

        /// <summary>
        /// 授权许可证
        /// </summary>
        private string _licenceInfo;
        /// <summary>
        /// 授权许可证
        /// </summary>
        [JsonProperty("licenceInfo")]
        public string LicenceInfo
        {
            get { return _licenceInfo; }
            set { SetProperty(ref _licenceInfo, value); }
        }

        /// <summary>
        /// 授权是否过期
        /// </summary>
        private bool _overDue;
        /// <summary>
        /// 授权是否过期
        /// </summary>
        [JsonProperty("overDue")]
        public bool OverDue
        {
            get { return _overDue; }
            set { SetProperty(ref _overDue, value); }
        }
    }

    [DataContract]
    public class RFManageInfo : ViewModelBase
    {
        #region 属性
        #region 字段
        /// <summary>
        /// 是否启用
        /// </summary>
        private bool _enable;
        /// <summary>
        /// 终端类型：网关，子终端
        /// </summary>
        private Model.RFModel _mode;
        /// <summary>
        /// 节点同步过滤规则
        /// </summary>
        private Model.SynchroEnable _synchroEnable;
        /// <summary>
        /// 重播次数
        /// </summary>
        private int _retryCount;
        /// <summary>
        /// 控制短信下发间隔
        /// </summary>
        private int _interval;
        /// <summary>
        /// 反馈同步状态
        /// </summary>
        private SyncStatus _syncStatus;
        /// <summary>
        /// 组ID;4个字母+4个数字；用于判断组的唯一性；两个终端的这个拼接字符串必须一样，否则不能同步时刻；
        /// </summary>
        private string _groupID = "";
        #endregion

        /// <summary>
        /// Sets defaults so a new configuration can be used without any payload: Address 1, Channel
        /// 23, and a non-null SyncStatus and SynchroEnable. Json.NET runs this constructor first
        /// and then overwrites any of these that the payload contains. TimeConfigOptions uses the
        /// same 1 and 23 as its LoraAddress and LoraChannel defaults.
        /// </summary>
        public RFManageInfo()
        {
            SyncStatus = new Model.SyncStatus();
            SynchroEnable = new Model.SynchroEnable();
            // Address and Channel never go through SetProperty, whether they are set here, by JSON
            // or by callers.
            Address = 1;
            Channel = 23;
        }
        /// <summary>
        /// 是否启用
        /// </summary>
        [JsonProperty("enable")]
        public bool Enable
        {
            get { return _enable; }
            set { SetProperty(ref _enable, value); }
        }

        /// <summary>
        /// 终端类型：网关，子终端
        /// </summary>
        [JsonProperty("mode")]
        public Model.RFModel Mode
        {
            get { return _mode; }
            set { SetProperty(ref _mode, value); }
        }

        /// <summary>
        /// 射频地址；每个组内不能重复
        /// </summary>
        [JsonProperty("address")]
        public int Address { get; set; }

        /// <summary>
        /// 射频使用频道；决定射频信号的频率
        /// </summary>
        [JsonProperty("channel")]
        public int Channel { get; set; }

        /// <summary>
        /// 组ID;4个字母+4个数字；用于判断组的唯一性；两个终端的这个拼接字符串必须一样，否则不能同步时刻；
        /// </summary>
        [JsonProperty("groupId")]
        public string GroupID
        {
            get { return _groupID; }
            set
            {
                // The pattern allows only ASCII letters and digits, of any length, including the
                // empty string. It does not check the four-letter, four-digit layout. A failing
                // value is dropped without an exception and the previous value stays: after
                // "ab12", setting "ab-12" leaves "ab12". Deserialization goes through this setter
                // too, so an invalid groupId in JSON is ignored.
                if (RegexHelper.IsTryMatch(value, "^[a-zA-Z0-9]*$"))
                    SetProperty(ref _groupID, value); 
            }
        }

        /// <summary>
        /// 节点同步过滤规则
        /// </summary>
        [JsonProperty("regulation")]
        public Model.SynchroEnable SynchroEnable
        {
            get { return _synchroEnable; }
            set { SetProperty(ref _synchroEnable, value); }
        }

        /// <summary>
        /// 重播次数
        /// </summary>
        [JsonProperty("retryCount")]
        public int RetryCount
        {
            // No range check is applied, so zero or negative counts are stored as given.
            get { return _retryCount; }
            set { SetProperty(ref _retryCount, value); }
        }

        [JsonProperty("interval")]
        /// <summary>
        /// 控制短信下发间隔
        /// </summary>
        public int Interval
        {
            // Stored as given, with no range check or unit conversion.
            get { return _interval; }
            set { SetProperty(ref _interval, value); }
        }

        /// <summary>
        /// 反馈同步状态
        /// </summary>
        [JsonProperty("syncStatus")]
        public SyncStatus SyncStatus
        {
            // JSON or callers can replace it, even with null. Only the constructor guarantees an
            // initial instance.
            get { return _syncStatus; }
            set { SetProperty(ref _syncStatus, value); }
        }

        #endregion

    }

    /// <summary>
    /// Four independent switches, sent under regulation, that choose whether time, brightness,
    /// volume and environmental monitoring are synchronized. All start false and nothing here links
    /// them to one another.
    /// </summary>
    [DataContract]
    public class SynchroEnable : ViewModelBase
    {
        /// <summary>
        /// 是否启用
        /// </summary>
        private bool _timeEnable;
        /// <summary>
        /// 是否启用
        /// </summary>
        [JsonProperty("timeEnable")]
        public bool TimeEnable
        {
            get { return _timeEnable; }
            set { SetProperty(ref _timeEnable, value); }
        }

        /// <summary>
        /// 是否启用
        /// </summary>
        private bool _brightnessEnable;
        /// <summary>
        /// 是否启用
        /// </summary>
        [JsonProperty("brightnessEnable")]
        public bool BrightnessEnable
        {
            get { return _brightnessEnable; }
            set { SetProperty(ref _brightnessEnable, value); }
        }

        /// <summary>
        /// 是否启用
        /// </summary>
        private bool _volumeEnable;
        /// <summary>
        /// 是否启用
        /// </summary>
        [JsonProperty("volumeEnable")]
        public bool VolumeEnable
        {
            get { return _volumeEnable; }
            set { SetProperty(ref _volumeEnable, value); }
        }

        private bool _environmentalMonitoring;
        /// <summary>
        /// 是否同步环境监测
        /// </summary>
        [JsonProperty("environmentalMonitoring")]
        public bool EnvironmentalMonitoring
        {
            get { return _environmentalMonitoring; }
            set { SetProperty(ref _environmentalMonitoring, value); }
        }

    }
}
