namespace Brireria.Bll.ProgramScheduleCommon;

/// <summary>
/// 执行进度状态
/// </summary>
public enum ProgressStatus
{
    /// <summary>
    /// 视频转码
    /// </summary>
    Transcoding,

    /// <summary>
    /// 协议打包处理
    /// </summary>
    ProtocolProcessing,
    /// <summary>
    /// 拷贝素材中
    /// </summary>
    MediaCopy,
    /// <summary>
    /// 完成
    /// </summary>
    Finish,
    /// <summary>
    /// 出现了问题
    /// </summary>
    Failed,
    Fail = Failed,
    taskFail = Failed,

    /// <summary>
    /// 成功完成（即 Finish）
    /// </summary>
    Success = Finish,
}
