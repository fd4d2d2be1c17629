using Newtonsoft.Json;
using Brireria.Base.Uitls.Models;

namespace Brireria.Core.Device.Control.Tools.Model
{
	public class ADBModel : ViewModelBase
	{
		/// <summary>
		/// Value 的两个取值：1 开启 USB 调试，0 关闭
		/// </summary>
		public static readonly int USB_AVAILABLE = 1;

		public static readonly int USB_UNAVAILABLE = 0;

		[JsonProperty("value")]
		public int Value { get; set; }
	}
}
