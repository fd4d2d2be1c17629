using System.Runtime.InteropServices;

namespace Brireria.Base.Utils.Helper
{
    /// <summary>
    /// 本机显卡信息
    /// </summary>
    public static class GpuInfoHelper
    {
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct DISPLAY_DEVICE
        {
            public int cb;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string DeviceName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string DeviceString;
            public int StateFlags;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string DeviceID;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string DeviceKey;
        }

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern bool EnumDisplayDevices(string lpDevice, uint iDevNum, ref DISPLAY_DEVICE lpDisplayDevice, uint dwFlags);

        /// <summary>
        /// 各显示适配器的名称（去重）
        /// </summary>
        public static List<string> GetGpuNames()
        {
            var names = new List<string>();
            var device = new DISPLAY_DEVICE { cb = Marshal.SizeOf<DISPLAY_DEVICE>() };
            for (uint i = 0; EnumDisplayDevices(null, i, ref device, 0); i++)
            {
                if (!string.IsNullOrWhiteSpace(device.DeviceString) && !names.Contains(device.DeviceString))
                {
                    names.Add(device.DeviceString);
                }
                device.cb = Marshal.SizeOf<DISPLAY_DEVICE>();
            }
            return names;
        }
    }
}
