using System.Globalization;

namespace Brireria.Base.Utils.Helper
{
	/// <summary>
	/// 文件大小的显示文本
	/// </summary>
	public static class FileSizeFormatExtension
	{
		private static readonly string[] Units = { "B", "KB", "MB", "GB", "TB" };

		/// <summary>
		/// 按 1024 进位，最多两位小数：0 → "0 B"，1536 → "1.5 KB"
		/// </summary>
		public static string FormatBytes(this long bytes)
		{
			double size = bytes;
			var unit = 0;
			while (Math.Abs(size) >= 1024 && unit < Units.Length - 1)
			{
				size /= 1024;
				unit++;
			}

			return size.ToString("0.##", CultureInfo.InvariantCulture) + " " + Units[unit];
		}
	}
}
