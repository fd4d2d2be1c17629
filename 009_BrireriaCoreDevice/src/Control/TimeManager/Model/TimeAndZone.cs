/*
 * Models for device time and time zone exchange. TimeAndZone carries UTC time in milliseconds, a
 * zone id, GMT offset text and an optional time-offset window. TimeZoneInfo pairs a zone alias
 * with its offset, and DSTInfo holds a daylight-time switch with an offset value.
 * TimeConfigOptions gathers all inputs for configuring time sync, NTP, GPS, LoRa and zone in one
 * object. The first three are [DataContract] classes, so Json.NET handles only their
 * [JsonProperty] members. TimeConfigOptions has no such attribute and is serialized by member
 * name.
 */
using Newtonsoft.Json;
using System.Runtime.Serialization;

namespace Brireria.Core.Device.Control.TimeManager.Model
{
    [DataContract]
    public class TimeAndZone
    {
        /// <summary>
        /// 时间
        /// </summary>
        public long utcTimeMillis;
        /// <summary>
        /// The public field utcTimeMillis and this property share one value. JSON goes through the
        /// property, since the field has no [JsonProperty]. The same applies to timeZone and
        /// TimeZone.
        /// </summary>
        [JsonProperty("utcTimeMillis")]
        public long UtcTimeMillis
        {
            get { return utcTimeMillis; }
            set { utcTimeMillis = value; }
        }
        /// <summary>
        /// 时区
        /// </summary>
        public string timeZone;
        [JsonProperty("timeZone")]
        public string TimeZone
        {
            get { return timeZone; }
            set { timeZone = value; }
        }

        /// <summary>
        /// 时区偏移
        /// </summary>
        private string _gmt;
        [JsonProperty("gmt")]
        public string Gmt
        {
            get { return _gmt; }
            set { _gmt = value; }
        }

        /// <summary>
        /// 是否启动时间偏移
        /// </summary>
        private bool _isTimeOffsetEnable;
        /// <summary>
        /// BeginTime, EndTime and TimeOffsetValue are stored as given. Nothing here checks them
        /// against this flag or against each other, and the two times stay raw strings.
        /// </summary>
        [JsonProperty("isTimeOffsetEnable")]
        public bool IsTimeOffsetEnable
        {
            get { return _isTimeOffsetEnable; }
            set { _isTimeOffsetEnable = value; }
        }
        /// <summary>
        /// 开始时间
        /// </summary>
        private string _beginTime;
        [JsonProperty("beginTime")]
        public string BeginTime
        {
            get { return _beginTime; }
            set { _beginTime = value; }
        }
        /// <summary>
        /// 结束时间
        /// </summary>
        private string _endTime;
        [JsonProperty("endTime")]
        public string EndTime
        {
            get { return _endTime; }
            set { _endTime = value; }
        }
        /// <summary>
        /// 偏移值
        /// </summary>
        private long _timeOffsetValue;
        [JsonProperty("timeOffsetValue")]
        public long TimeOffsetValue
        {
            get { return _timeOffsetValue; }
            set { _timeOffsetValue = value; }
        }

        /// <summary>
        /// zoneOffset and dstEnable have no [JsonProperty] and no wrapper property, so under the
        /// [DataContract] opt-in rule Json.NET neither reads nor writes them. They hold values only
        /// when code assigns them.
        /// </summary>
        public string zoneOffset;

        public bool dstEnable;
    }
    /// <summary>
    /// Shares its simple name with System.TimeZoneInfo. Inside this namespace the unqualified name
    /// binds to this class. A file that imports both System and this namespace gets an ambiguity
    /// error unless it qualifies the name.
    /// </summary>
    [DataContract]
    public class TimeZoneInfo
    {
        /// <summary>
        /// 别名
        /// </summary>
        public string timeZone;
        [JsonProperty("timeZone")]
        public string TimeZone
        {
            get { return timeZone; }
            set { timeZone = value; }
        }
        /// <summary>
        /// 时区偏移
        /// </summary>
        private string _gmt;
        [JsonProperty("gmt")]
        public string Gmt
        {
            get { return _gmt; }
            set { _gmt = value; }
        }

    }

    [DataContract]
    public class DSTInfo
    {
        [JsonProperty("isUseDayLightTime")]
        public bool IsUseDayLightTime { get; set; }
        /// <summary>
        /// 偏移值
        /// </summary>
        [JsonProperty("timeOffsetValue")]
        public long TimeOffsetValue { get; set; }
    }

    /// <summary>
    /// CorrectTimeType and LoraMode carry StringEnumConverter, so Json.NET writes and reads them as
    /// enum names, not numbers. UtcTimeMillis and NtpServiceEnable are nullable and can stay null,
    /// which differs from any real value. The initializers give a new instance NtpServerPort 16672
    /// (as NtpServerConfig.Port), LoraChannel 23 and LoraAddress 1 (as the RFManageInfo
    /// constructor), SetZoneAfter and LoraTimeEnable true, and RfManageInfo null. Callers must
    /// build RfManageInfo themselves.
    /// </summary>
    public class TimeConfigOptions
    {
        /// <summary>
        /// 校时类型(Ntp/Gps/Lora)
        /// </summary>
        [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
        public TimeSyncType CorrectTimeType { get; set; }
        /// <summary>
        /// Ntp是否启用
        /// </summary>
        public bool NtpEnable { get; set; }
        /// <summary>
        /// Ntp地址
        /// </summary>
        public string NtpServer { get; set; }

        /// <summary>
        /// 校时服务端ntp
        /// </summary>
        public string NtpDeviceSN { get; set; }

        /// <summary>
        /// ntp服务 是否启用 这个地址指向
        /// </summary>
        public bool NtpLocal { get; set; }

        /// <summary>
        /// Gps模式是否启用
        /// </summary>
        public bool GpsEnable { get; set; }
        /// <summary>
        /// Lora模式是否启用
        /// </summary>
        public bool LoraEnable { get; set; }
        /// <summary>
        /// Lora模式（子模式/网关）
        /// </summary>
        [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
        public ModeType LoraMode { get; set; }
        /// <summary>
        /// LoraGroupID
        /// </summary>
        public string LoraGroupId { get; set; }

        /// <summary>
        /// 内部NTP服务
        /// </summary>
        public bool NtpServerEnable { get; set; }        

        /// <summary>
        /// ntp服务端口
        /// </summary>
        public int NtpServerPort { get; set; } = 16672;
        /// <summary>
        /// 内部授时服务
        /// </summary>
        public long? UtcTimeMillis { get; set; }

        /// <summary>
        /// 时区
        /// </summary>
        public string TimeZoneId { get; set; }        

        /// <summary>
        /// 时区偏移
        /// </summary>
        public string TimeZoneGmt { get; set; }

        /// <summary>
        /// 是否在设置时间后设置时区;取值为F时表示校时成功后设置时区信息
        /// </summary>
        public bool SetZoneAfter { get; set; } = true;
        /// <summary>
        /// 射频配置
        /// </summary>
        public RFManageInfo RfManageInfo { get; set; }

        /// <summary>
        /// 先关闭lora配置
        /// </summary>
        public bool CloseLoraFirst { get; set; }
        /// <summary>
        /// 使用读取和设置配置接口
        /// </summary>
        public bool UseReadAndSetConfig { get; set; }
        /// <summary>
        /// NTP服务器是否启用接收
        /// </summary>
        public bool? NtpServiceEnable { get; set; }
        /// <summary>
        /// 对应终端类型的配置发生变化,如果有則两次指令，先设置射频指令， 再设置射频类型的
        /// </summary>
        public bool BaseDeviceConfigChanged { get; set; } = false;
        /// <summary>
        /// 是否应用射频配置
        /// </summary>
        public bool ApplyLora { get; set; } = false;
        /// <summary>
        /// 保存设置的射频类型，false 为当前配置模式， true 则为相反模式
        /// </summary>
        public bool SetLoraSlaveOnly { get; set; } = false;

        /// <summary>
        /// 频点
        /// </summary>
        public int LoraChannel { get; set; } = 23;

        /// <summary>
        /// 终端ID
        /// </summary>
        public int LoraAddress { get; set; } = 1;

        /// <summary>
        /// 是否同步时间
        /// </summary>
        public bool LoraTimeEnable { get; set; }= true;
    }
}
