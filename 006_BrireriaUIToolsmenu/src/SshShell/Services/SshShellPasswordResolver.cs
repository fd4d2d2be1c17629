/*
 * Uses the device login password for SSH, or an empty string if the device or password is null.
 */
using brireria.Core.Device.Model.Device;

namespace Brireria.UI.Toolsmenu.SshShell.Services
{
    /// <summary>
    /// SSH 登录密码：设备的登录密码
    /// </summary>
    public static class SshShellPasswordResolver
    {
        public static string Resolve(DeviceModel device)
        {
            return device?.Password ?? string.Empty;
        }
    }
}
