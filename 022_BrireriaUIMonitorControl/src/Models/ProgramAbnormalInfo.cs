/*
 * Groups the abnormal entries reported for one device's current program, identified by serial
 * number, device name and program name.
 */
namespace Brireria.UI.MonitorControl.Models
{
    /// <summary>
    /// 一台设备当前节目的异常分组
    /// </summary>
    public class ProgramAbnormalInfo
    {
        public string Sn { get; set; }

        public string DeviceName { get; set; }

        public string ProgramName { get; set; }

        /// <summary>
        /// Starts out empty and has no setter, so callers add entries to it rather than replace the
        /// list.
        /// </summary>
        public List<ProgramAbnormalMode> ProgramAbnormalModes { get; } = new List<ProgramAbnormalMode>();
    }
}
