/*
 * Builds the zip name for a device's downloaded play logs, made usable as a local file name.
 */
namespace Brireria.Bll.Program
{
    /// <summary>
    /// 播放日志下载
    /// </summary>
    public static class PlayLogDownloadService
    {
        /// <summary>
        /// 播放日志压缩包名：{设备名}_PlayLog_{yyyyMMddHHmmss}.zip；设备名中不能用于文件名的字符换成 _
        /// </summary>
        public static string BuildZipFileName(string deviceName, DateTime time)
        {
            // Each character that is invalid in a file name becomes '_', so device name A/B yields
            // A_B; deviceName must not be null.
            var safeName = string.Concat(deviceName.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
            return $"{safeName}_PlayLog_{time:yyyyMMddHHmmss}.zip";
        }
    }
}
