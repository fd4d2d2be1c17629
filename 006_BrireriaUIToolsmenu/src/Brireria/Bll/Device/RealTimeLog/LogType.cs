/*
 * Real-time log categories valued 1 to 5; System shares value 5 with 系统日志, so both compare equal.
 */
namespace Brireria.Bll.Device.RealTimeLog
{
    /// <summary>
    /// 实时日志类型（调试工具按 1–5 筛选）
    /// </summary>
    public enum LogType
    {
        设备日志 = 1,
        网络日志 = 2,
        错误日志 = 3,
        CMD命令日志 = 4,
        系统日志 = 5,

        /// <summary>服务开启、设备连接/断开等本机提示</summary>
        System = 系统日志
    }
}
