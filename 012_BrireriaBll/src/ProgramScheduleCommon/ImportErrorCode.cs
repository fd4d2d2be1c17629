namespace Brireria.Bll.ProgramScheduleCommon;

/// <summary>
/// 导入的状态
/// Common_header_success 成功
/// Common_header_nonGenuineDevice 这不是原厂设备发送的ADU
/// Common_header_storageNotEnough 磁盘总容量不足
///
/// ScheduleDevice_unknownError 未知的错误
/// ScheduleDevice_writeFailed 写入超时[5秒超时时间]失败，请重插耗材后，请重新复制一次。
///
///
/// ScheduleDevice_cancelException 取消了操作
/// </summary>
public enum ImportErrorCode
{
    /// <summary>
    /// 成功
    /// </summary>
    Success,
    /// <summary>
    /// 这不是原厂设备发送的ADU
    /// </summary>
    NotPermanentlyValid,
    /// <summary>
    /// 磁盘总容量不足
    /// </summary>
    SpaceNotEnough
}
