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
        ExperienceMode,
        DemoDeviceWork
    }
}
