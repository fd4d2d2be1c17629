namespace Brireria.Base.Utils.Helper
{
	/// <summary>
	/// 地址转义：路径中的空格、中文等按段转义，协议、主机与分隔符保持不变
	/// </summary>
	public static class URLEscapeDataStringHelper
	{
		public static string GetEscapeDataString(string url)
		{
			if (string.IsNullOrEmpty(url))
			{
				return url;
			}

			var prefix = string.Empty;
			var path = url;
			var schemeEnd = url.IndexOf("://", StringComparison.Ordinal);
			if (schemeEnd >= 0)
			{
				var pathStart = url.IndexOf('/', schemeEnd + 3);
				prefix = pathStart < 0 ? url : url[..pathStart];
				path = pathStart < 0 ? string.Empty : url[pathStart..];
			}

			return prefix + string.Join("/", path.Split('/').Select(segment => Uri.EscapeDataString(Uri.UnescapeDataString(segment))));
		}
	}
}
