/*
 * Models selectable server addresses for display and JSON. A ServerAddress pairs a label with a
 * node URL and adds flags for user-defined and enabled entries. ServerAddressList groups entries
 * under the language keys en, zh-cn, jp, kr, es and fr. ServiceNodeResponse reads the same keys
 * and converts into a ServerAddressList, replacing each missing language list with an empty one so
 * consumers can iterate without null checks.
 */
using Newtonsoft.Json;
using Brireria.Base.Uitls.Models;
using System.Collections.Generic;

namespace Brireria.Core.Device.Control.TimeManager.Model
{
    public class ServerAddress : ViewModelBase
    {
        /// <summary>
        /// Json.NET picks this public parameterless constructor over the three-argument one. Every
        /// field then starts null or false, except IsEnabled, which starts true, and ICareNode,
        /// which starts empty.
        /// </summary>
        public ServerAddress()
        {

        }

        /// <summary>
        /// Writes the backing fields directly, so no SetProperty call runs during construction.
        /// IsEnabled keeps its true default.
        /// </summary>
        public ServerAddress(string name, string url, bool isUserDefined = false)
        {
            this._name = name;
            this._url = url;
            this._isUserDefined = isUserDefined;
        }

        /// <summary>
        /// 名称
        /// </summary>
        private string _name;
        [JsonProperty("label")]
        public string Name
        {
            // Falls back to Url when no name is set. With _name null or empty, the label that is
            // shown and serialized is the node URL, so an empty label in JSON reads back as the
            // node value. Any non-empty name is returned as is.
            get
            {
                if (!string.IsNullOrEmpty(_name))
                {
                    return _name;
                }
                return Url;
            }
            set { SetProperty(ref _name, value); }
        }

        private string _url;
        /// <summary>
        /// 服务器地址
        /// </summary>
        [JsonProperty("node")]
        public string Url
        {
            get { return _url; }
            set { SetProperty(ref _url, value); }
        }

        /// <summary>
        /// 服务端节点，该字段用于NGINX区分不同的界面
        /// </summary>
        private string _iCareNode=string.Empty;
        /// <summary>
        /// Initialized to an empty string, so it is null only if a caller or JSON assigns null.
        /// </summary>
        [JsonProperty("iCareNode")]
        public string ICareNode
        {
            get { return _iCareNode; }
            set { SetProperty(ref _iCareNode, value); }
        }

        /// <summary>
        /// ntp界面服务器地址需要包含设备sn，界面加时钟不再上报退到多语言配置文件，
        /// </summary>
        private string _deviceSN;
        /// <summary>
        /// Declares no JSON key name, unlike Name, Url and ICareNode. The same holds for
        /// IsUserDefined and IsEnabled.
        /// </summary>
        public string DeviceSN
        {
            get { return _deviceSN; }
            set { SetProperty(ref _deviceSN, value); }
        }
        /// <summary>
        /// 是否是用户自定义
        /// </summary>
        private bool _isUserDefined;
        public bool IsUserDefined
        {
            get { return _isUserDefined; }
            set { SetProperty(ref _isUserDefined, value); }
        }

        /// <summary>
        /// Neither constructor changes this default, so an entry stays enabled unless it is
        /// explicitly turned off.
        /// </summary>
        private bool _isEnabled = true; // 是否启用，默认值为 true
        public bool IsEnabled
        {
            get { return _isEnabled; }
            set { SetProperty(ref _isEnabled, value); }
        }
    }

    /// <summary>
    /// The lists start null here. Only ServerAddressList instances built by
    /// ServiceNodeResponse.ToServerAddressList are guaranteed to have all six lists non-null.
    /// </summary>
    public class ServerAddressList
    {
        /// <summary>
        /// 英文服务器地址键值对
        /// </summary>
        private List<ServerAddress> _enAddressList;
        [JsonProperty("en")]
        public List<ServerAddress> EnAddressList
        {
            get { return _enAddressList; }
            set { _enAddressList = value; }
        }

        /// <summary>
        /// 中文服务器地址键值对
        /// </summary>
        private List<ServerAddress> _cnAddressList;
        [JsonProperty("zh-cn")]
        public List<ServerAddress> CnAddressList
        {
            get { return _cnAddressList; }
            set { _cnAddressList = value; }
        }

        /// <summary>
        /// 日本服务器地址列表
        /// </summary>
        private List<ServerAddress> _jpAddressList;
        /// <summary>
        /// 日本服务器地址列表
        /// </summary>
        [JsonProperty("jp")]
        public List<ServerAddress> JPAddressList
        {
            get { return _jpAddressList; }
            set { _jpAddressList = value; }
        }

        /// <summary>
        /// 韩国服务器地址列表
        /// </summary>
        private List<ServerAddress> _krAddressList;
        /// <summary>
        /// 韩国服务器地址列表
        /// </summary>
        [JsonProperty("kr")]
        public List<ServerAddress> KRAddressList
        {
            get { return _krAddressList; }
            set { _krAddressList = value; }
        }

        /// <summary>
        /// 西班牙服务器地址列表
        /// </summary>
        private List<ServerAddress> _esAddressList;
        /// <summary>
        /// 西班牙服务器地址列表
        /// </summary>
        [JsonProperty("es")]
        public List<ServerAddress> ESAddressList
        {
            get { return _esAddressList; }
            set { _esAddressList = value; }
        }

        /// <summary>
        /// 法国服务器地址列表
        /// </summary>
        private List<ServerAddress> _frAddressList;
        /// <summary>
        /// 法国服务器地址列表
        /// </summary>
        [JsonProperty("fr")]
        public List<ServerAddress> FRAddressList
        {
            get { return _frAddressList; }
            set { _frAddressList = value; }
        }
    }

    /// <summary>
    /// Uses the same six language keys as ServerAddressList. Each list whose key is missing from
    /// the payload is left null.
    /// </summary>
    public class ServiceNodeResponse
    {
        [JsonProperty("zh-cn")]
        public List<ServerAddress> ZhAddressList { get; set; }
        [JsonProperty("en")]
        public List<ServerAddress> EnAddressList { get; set; }
        [JsonProperty("jp")]
        public List<ServerAddress> JpAddressList { get; set; }
        [JsonProperty("kr")]
        public List<ServerAddress> KrAddressList { get; set; }
        [JsonProperty("es")]
        public List<ServerAddress> EsAddressList { get; set; }
        [JsonProperty("fr")]
        public List<ServerAddress> FrAddressList { get; set; }

        /// <summary>
        /// Maps each list one to one, zh-cn into CnAddressList and so on, and substitutes a new
        /// empty list for each null. Non-null lists are handed over by reference, not copied, so
        /// later edits to a list show up in both objects.
        /// </summary>
        public ServerAddressList ToServerAddressList(){
            return new ServerAddressList
            {
                CnAddressList = ZhAddressList ?? new List<ServerAddress>(),
                EnAddressList = EnAddressList ?? new List<ServerAddress>(),
                JPAddressList = JpAddressList ?? new List<ServerAddress>(),
                KRAddressList = KrAddressList ?? new List<ServerAddress>(),
                ESAddressList = EsAddressList ?? new List<ServerAddress>(),
                FRAddressList = FrAddressList ?? new List<ServerAddress>()
            };
        }
    }
}
