/*
 * One element of InstalledAppInfoList; only PackageName and Label come from the device.
 */
using Newtonsoft.Json;
using Brireria.Base.Uitls.Models;

namespace Brireria.Core.Device.Control.Tools.Model
{
	/// <summary>
	/// 设备上已安装的软件；Status 由运行中软件列表在本地得出
	/// </summary>
	public class InstalledAppInfo : ViewModelBase
	{
		[JsonProperty("packageName")]
		public string PackageName { get; set; }

		[JsonProperty("label")]
		public string Label { get; set; }

		private SoftwareStatus _status;

		/// <summary>
		/// JsonIgnore keeps Status out of JSON, so after deserialization it holds NotRunning, the
		/// enum's first value, until code sets it.
		/// </summary>
		[JsonIgnore]
		public SoftwareStatus Status
		{
			get { return _status; }
			// Set through the base class's SetProperty rather than an auto-property.
			set { SetProperty(ref _status, value); }
		}
	}
}
