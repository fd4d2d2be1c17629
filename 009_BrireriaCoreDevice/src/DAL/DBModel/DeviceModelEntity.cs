using DB.DAL.DBModels;
using brireria.Core.Device.Model.Device;
using System.ComponentModel.DataAnnotations;

namespace brireria.Core.Device.DAL.DBModel
{
	/// <summary>
	/// Device record keyed by serial number. Only Key and DeviceGroupId are nullable, and
	/// DeviceGroupId starts as "Root" for new instances.
	/// </summary>
	[Serializable]
	public class DeviceModelEntity : DBBaseEntity
    {
        public string ProductName { get; set; }

        public string Platform { get; set; }

        [Key]
        public string Sn { get; set; }

        /// <summary>
        /// Width and Height are stored apart from DisplayWidth and DisplayHeight, which hold the
        /// current resolution.
        /// </summary>
        public int Width { get; set; }

        public int Height { get; set; }

        public string AliasName { get; set; }

        public string? Key { get; set; }

        public int FtpPort { get; set; }

        public int TcpPort { get; set; }

        public int SyssetFtpPort { get; set; }

        public int SyssetTcpPort { get; set; }

        public int TerminalEntrancePortHttps { get; set; }

        public int TerminalEntrancePortWebSocket { get; set; }



		/// <summary>
		/// 型号标识
		/// </summary>
		public int ModelId { get; set; }

        /// <summary>
        ///  保护状态
        /// </summary>
        public bool Privacy { get; set; }

		/// <summary>
		/// 设备的Ip
		/// </summary>
		public string IpAddress { get; set; }

		/// <summary>
		/// 设备的token
		/// </summary>
		public string Token { get; set; }
		/// <summary>
		/// 设备的ftp密码
		/// </summary>
		public string Password { get; set; }

        /// <summary>
        /// 所属分组Id 默认值：Root
        /// </summary>
        public string? DeviceGroupId { get; set; }= "Root";

        /// <summary>
        /// 排序
        /// </summary>
        public int OrderIndex { get; set; }

        /// <summary>
        /// 是否直连
        /// </summary>
        public bool IsAppointIp { get; set; }

        /// <summary>
        /// 是否自动连接上
        /// </summary>
        public bool AutoLogin { get; set; }

        /// <summary>
        /// 当前分辨率宽度
        /// </summary>
        public int DisplayWidth { get; set; }

        /// <summary>
        /// 当前分辨率高度
        /// </summary>
        public int DisplayHeight { get; set; }

        /// <summary>
        /// 最大宽度
        /// </summary>
        public int MaxWidth { get; set; }

        /// <summary>
        /// 设备类型
        /// </summary>
        public DeviceType DeviceType { get; set; }
	}
}
