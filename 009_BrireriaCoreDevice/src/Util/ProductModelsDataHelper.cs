/*
 * Reads the product model list from the JSON file in the startup folder's Config directory on
 * first use and caches it. When the reader returns null, an empty list is cached, so the file is
 * not read again.
 */
using Brireria.Base.Utils.Helper;
using Config;

namespace Brireria.Core.Device.Util
{
	/// <summary>
	/// 产品型号目录，读取安装目录 Config/ProductModels.json；文件缺失时为空目录
	/// </summary>
	public static class ProductModelsDataHelper
	{
		private static List<ProductModelsData> _productModels;

		public static List<ProductModelsData> GetProductModelsDataList()
		{
			return _productModels ??= FileManager.ObjectFromFile<List<ProductModelsData>>(
				CommonFolderHelper.GetStartupPath("ProductModels.json", "Config")) ?? new List<ProductModelsData>();
		}
	}
}
