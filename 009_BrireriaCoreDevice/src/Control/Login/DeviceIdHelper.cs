/*
 * Computes once per process, then caches, a login key from FileManager.GetMD5WithString of the
 * machine name joined to the OS user name.
 */
using Brireria.Base.Utils.Helper;

namespace brireria.Core.Device.Control.Login
{
	/// <summary>
	/// 本机在设备上的登录标识
	/// </summary>
	public static class DeviceIdHelper
	{
		private static string _userKey;

		/// <summary>
		/// 由机器名与系统用户名得出，同一台电脑的同一用户不变
		/// </summary>
		public static string UserKey => _userKey ??= FileManager.GetMD5WithString(Environment.MachineName + Environment.UserName);
	}
}
