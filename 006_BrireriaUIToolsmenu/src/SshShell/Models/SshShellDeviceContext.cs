/*
 * Display data for the SSH window's device; the strings start empty rather than null, so bindings
 * show blanks before a device is set.
 */
namespace Brireria.UI.Toolsmenu.SshShell.Models
{
    /// <summary>
    /// SSH 窗口当前绑定设备的显示信息
    /// </summary>
    public class SshShellDeviceContext
    {
        public string DeviceName { get; set; } = string.Empty;

        public string DeviceSn { get; set; } = string.Empty;

        public string IpAddress { get; set; } = string.Empty;

        public bool IsSshSupported { get; set; }

        public bool IsOnlineLogged { get; set; }
    }
}
