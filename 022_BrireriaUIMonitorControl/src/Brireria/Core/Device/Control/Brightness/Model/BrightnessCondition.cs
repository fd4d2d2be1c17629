/*
 * Bindable time point of a brightness schedule; both setters raise change notification.
 */
using Brireria.Base.Uitls.Models;

namespace brireria.Core.Device.Control.Brightness.Model
{
	/// <summary>
	/// 定时亮度方案的一个时间点：从 StartTime（HH:mm）起使用 Brightness（百分比）
	/// </summary>
	public class BrightnessCondition : ViewModelBase
	{
		/// <summary>
		/// Defaults to midnight; the string is not validated here.
		/// </summary>
		private string _startTime = "00:00";
		private float _brightness;

		public string StartTime
		{
			get => _startTime;
			set => SetProperty(ref _startTime, value);
		}

		public float Brightness
		{
			get => _brightness;
			set => SetProperty(ref _brightness, value);
		}
	}
}
