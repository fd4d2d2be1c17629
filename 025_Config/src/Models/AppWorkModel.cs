/*
 * Lists the working modes; ExperienceMode and DemoDeviceWork are aliases equal to Demo.
 */
namespace Config.Models
{
    /// <summary>
    /// 软件工作模式
    /// </summary>
    public enum AppWorkModel
    {
        Async,
        Local,
        Demo,
        Dev,

        // 以下是演示模式在各处的别称
        ExperienceMode = Demo,
        DemoDeviceWork = Demo
    }
}
