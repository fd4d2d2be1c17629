namespace Brireria.Core.Device.Util
{
	/// <summary>
	/// 产品型号目录中的一项
	/// </summary>
	public class ProductModelsData
	{
		public string ProductName { get; set; } = string.Empty;

		public string SmallModelName { get; set; } = string.Empty;

		/// <summary>
		/// 最大宽度（文本）
		/// </summary>
		public string MaxWidth { get; set; }
	}
}
