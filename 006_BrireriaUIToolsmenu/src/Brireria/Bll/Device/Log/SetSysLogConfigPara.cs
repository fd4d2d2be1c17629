namespace Brireria.Bll.Device.Log
{
    /// <summary>
    /// 设置设备系统日志配置的参数（与回读的配置同形）
    /// </summary>
    public class SetSysLogConfigPara : SysLogConfigPara
    {
    }
}
