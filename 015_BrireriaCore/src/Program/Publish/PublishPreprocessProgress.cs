namespace Brireria.Core.Program.Publish;

using System;
using brireria.Core.Device.Control.Publish;
using Brireria.Core.TaskCenter;

/// <summary>
/// 节目发布预处理进度。
/// </summary>
/// <remarks>
/// <para><see cref="UnifiedProgress"/> 为<b>预处理完成度百分比</b>，取值范围 [0,100]，表示转码/同步的完成百分比，
/// 而非实际的进度值。映射到发布整体进度时，预处理段固定为 <b>[0, 30]</b>，其后为 TransferingFile [30,100]。
/// 具体占比见 <see cref="PublishPreprocessProgressMapper.ToPublishOverall"/>
/// 与 <see cref="PublishUtils.GetProgressRange"/>。</para>
/// </remarks>
public readonly record struct PublishPreprocessProgress(
    PublishPreprocessPhase Phase,
    double UnifiedProgress);

/// <summary>
/// 发布预处理进度映射器。
/// </summary>
public static class PublishPreprocessProgressMapper
{
    /// <summary>
    /// 发布预处理（转码/同步）阶段在发布总进度中的权重，固定为 30（总进度区间 [0, 30]）。
    /// <para>发布总进度为 [0, 30]（预处理）→ TransferingFile [30,100]。</para>
    /// </summary>
    public const double PreprocessPublishWeight = 30d;

    /// <summary>
    /// 将预处理子进度（0~100）映射为发布总进度中的预处理段（0~30），保留 1 位小数。
    /// </summary>
    public static double ToPublishOverall(PublishPreprocessProgress progress)
    {
        // Clamps to 0 to 100 and scales into the 0 to 30 preprocessing band, keeping one decimal.
        // For example, 42 becomes 12.6, 120 becomes 30 and -5 becomes 0.
        return System.Math.Round(
            System.Math.Clamp(progress.UnifiedProgress, 0d, 100d) / 100d * PreprocessPublishWeight,
            1);
    }

    /// <summary>
    /// 返回任务中心状态。预处理阶段统一为节目转码状态。
    /// </summary>
    public static CustomTaskStatus ToTaskCenterStatus(PublishPreprocessProgress progress)
    {
        // The phase is deliberately ignored. Syncing and Transcoding both report
        // TranscodingProgram and so share the same band.
        _ = progress;
        return CustomTaskStatus.TranscodingProgram;
    }

    /// <summary>
    /// 将转码/同步进度转换为 UDish 回调需要的内部 [0,100] 进度。
    /// </summary>
    public static int ToUdishTranscodingInternal(PublishPreprocessProgress progress)
    {
        // Math.Round uses banker's rounding here, so 50.5 becomes 50 and 51.5 becomes 52.
        return (int)System.Math.Round(System.Math.Clamp(progress.UnifiedProgress, 0d, 100d));
    }

    /// <summary>
    /// 将预处理专用进度推演为原发布进度回调。
    /// </summary>
    public static PublishPreprocessCallback? BridgeToProgressCallback(ProgressCallback? progressCallback)
    {
        // A null callback yields a null bridge, so callers can skip preprocessing reports
        // entirely.
        if (progressCallback is null)
        {
            return null;
        }

        // The bridged value is the 0 to 100 sub-progress; the executors map it into 0 to 30.
        return progress =>
            progressCallback(
                ToTaskCenterStatus(progress),
                System.Math.Clamp(progress.UnifiedProgress, 0d, 100d));
    }
}
