/*
 * Bindable sensor slot of a multifunction card; Data holds the reading as a string.
 */
using Brireria.Base.Uitls.Models;

namespace Brireria.Core.Device.Control.ExternalDevice.Model
{
	/// <summary>
	/// 多功能卡上一个校正传感器：类型（255 无传感器，2 温度，1 湿度，0 亮度）与读数
	/// </summary>
	public class MFNSensorData : ViewModelBase
	{
		private int _deviceType;
		private string _data;

		/// <summary>
		/// Plain property without change notification, unlike DeviceType and Data.
		/// </summary>
		public int DeviceIndex { get; set; }

		public int DeviceType
		{
			get => _deviceType;
			set => SetProperty(ref _deviceType, value);
		}

		public string Data
		{
			get => _data;
			set => SetProperty(ref _data, value);
		}
	}
}
