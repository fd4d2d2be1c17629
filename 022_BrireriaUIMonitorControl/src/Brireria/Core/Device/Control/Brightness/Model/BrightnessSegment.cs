/*
 * Bindable row of the auto-brightness table; its setters notify through SetProperty.
 */
using Brireria.Base.Uitls.Models;

namespace brireria.Core.Device.Control.Brightness.Model
{
	/// <summary>
	/// 环境亮度映射表的一段：环境亮度（传感器读数）不低于 EnvironmentBrightness 时屏幕亮度为 Brightness（百分比）
	/// </summary>
	public class BrightnessSegment : ViewModelBase
	{
		/// <summary>
		/// Integer sensor reading, while Brightness is a float percentage.
		/// </summary>
		private int _environmentBrightness;
		private float _brightness;

		public int EnvironmentBrightness
		{
			get => _environmentBrightness;
			set => SetProperty(ref _environmentBrightness, value);
		}

		public float Brightness
		{
			get => _brightness;
			set => SetProperty(ref _brightness, value);
		}
	}
}
