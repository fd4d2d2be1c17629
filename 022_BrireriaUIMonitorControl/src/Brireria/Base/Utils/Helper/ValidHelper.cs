namespace Brireria.Base.Utils.Helper
{
	/// <summary>
	/// 参数校验
	/// </summary>
	public static class ValidHelper
	{
		/// <summary>
		/// 点分十进制的 IPv4 地址：四段，每段 1–3 位数字、取值 0–255
		/// </summary>
		public static bool IsValidIPParam(string ip)
		{
			if (string.IsNullOrWhiteSpace(ip))
			{
				return false;
			}

			var parts = ip.Trim().Split('.');
			return parts.Length == 4 && parts.All(p => p.Length is > 0 and <= 3 && p.All(char.IsAsciiDigit) && int.Parse(p) <= 255);
		}
	}
}
