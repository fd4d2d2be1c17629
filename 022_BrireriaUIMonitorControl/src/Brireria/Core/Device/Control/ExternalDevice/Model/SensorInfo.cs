/*
 * Bindable sensor entry, shared by the sensor list and the sensor config file model. Only
 * Connected, PreviewValue and PreviewUnit raise change notification.
 */
using Brireria.Base.Uitls.Models;

namespace Brireria.Core.Device.Control.ExternalDevice.Model
{
	/// <summary>
	/// 一个（本板）传感器：厂商、功能号、是否接入，以及实时读数与单位
	/// </summary>
	public class SensorInfo : ViewModelBase
	{
		private bool _connected;
		private string _previewValue;
		private string _previewUnit;

		/// <summary>
		/// Plain auto-properties that do not notify.
		/// </summary>
		public string VendorAliasName { get; set; }

		public int FunctionId { get; set; }

		public bool Connected
		{
			get => _connected;
			set => SetProperty(ref _connected, value);
		}

		public string PreviewValue
		{
			get => _previewValue;
			set => SetProperty(ref _previewValue, value);
		}

		public string PreviewUnit
		{
			get => _previewUnit;
			set => SetProperty(ref _previewUnit, value);
		}
	}
}
