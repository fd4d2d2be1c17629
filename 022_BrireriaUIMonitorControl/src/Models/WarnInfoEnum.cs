namespace Brireria.UI.MonitorControl.Models
{
    /// <summary>
    /// 设备监控告警项
    /// </summary>
    public enum WarnInfoEnum
    {
        /// <summary>发送卡 FPGA 加载状态</summary>
        FPGA_Load_Status_On_SendingCard,
        /// <summary>系统内存占用</summary>
        Memory,
        /// <summary>CPU 芯片温度</summary>
        CPUChipTemp,
        /// <summary>主板温度</summary>
        MainboardTemp,
        /// <summary>网线连接（网口断开）</summary>
        NetworkCableDisconnect,
        /// <summary>机箱风扇转速</summary>
        ChassisFan,
    }
}
