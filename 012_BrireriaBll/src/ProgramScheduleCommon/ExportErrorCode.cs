namespace Brireria.Bll.ProgramScheduleCommon;

/// <summary>
/// 导出的时候出现异常的时候需要的
/// Common_success 导出成功
/// Common_storageNotEnough 存储空间不足
/// Common_userCanceled 用户取消操作
/// Common_unknownError 未知错误
/// Common_getMediaUuidAndPathFailed 获取节目素材的路径和uuid失败
/// Common_getSourceFileFailed 获取应打包的原文件失败
/// Common_storageToUsbFailed	存储到U盘失败
/// Common_createProtocolAndCmdPackageFailed   	创建协议包和指令失败
/// Common_createWoRunCmdFailed		创建WoRun指令失败
/// </summary>
public enum ExportErrorCode
{
    /// <summary>
    /// 成功
    /// </summary>
    Success,
    OK = Success,
    /// <summary>
    /// 空间不足
    /// </summary>
    SpaceNotEnough,
    InsufficientDiskSpace = SpaceNotEnough,
    /// <summary>
    /// 取消了操作
    /// </summary>
    Cancel,
    Cancelled = Cancel,
    /// <summary>
    /// 不知道的错误
    /// </summary>
    Unknown,
    /// <summary>
    /// 导出没有走到完成（即 Unknown）
    /// </summary>
    DataFailed = Unknown,
    /// <summary>
    /// 素材丢失
    /// </summary>
    MediaMissing,
    SourceUnavailable = MediaMissing,
    /// <summary>
    /// 源不对
    /// </summary>
    SourceInvalid,
    /// <summary>
    /// 拷贝失败了
    /// </summary>
    CopyFailed,
    DiskUnavailable = CopyFailed,
    /// <summary>
    /// 协议生成错误
    /// </summary>
    ProtocolFailed,
    PlanningFailed = ProtocolFailed,
    /// <summary>
    /// 写入命令
    /// </summary>
    CommandWriteFailed,
    /// <summary>
    /// 节目丢失
    /// </summary>
    ProgramMissing,
    /// <summary>
    /// 视频转码失败
    /// </summary>
    TranscodeFailed,
    /// <summary>
    /// 图片无法获取到
    /// </summary>
    ThumbnailMissing,

    // 新版导出流程另有的错误分类（界面按这些名称生成失败提示）；与旧码同义的新名称紧随其旧码
    ValidationFailed,
    AccessDenied,
    SourceIdentityChanged,
    DestinationIdentityUnavailable,
    RollbackFailed
}
