/*
 * Holds the stage-to-percentage band table shared by the publish executors, plus a helper that
 * centres a preview rectangle on the primary screen.
 */
namespace Brireria.Core.Program.Publish;

using System.Collections.Generic;
using Core.Program.Model.Data;
using Brireria.Core.TaskCenter;

/// <summary>
/// 发布任务进度百分比区间及预览区域工具。
/// </summary>
public static class PublishUtils
{
    /// <summary>有效的发布进度范围表</summary>
    private static readonly Dictionary<CustomTaskStatus, (double start, double end)> _progressRanges = new Dictionary<CustomTaskStatus, (double start, double end)>
    {
        // UploadFile（保留 enum 兼容，无区间映射）
        { CustomTaskStatus.UploadFile,    (0.0,  0.0) },
        // WaitingConfirm（保留 enum 兼容，无区间映射）
        { CustomTaskStatus.WaitingConfirm, (0.0,  0.0) },
        // 节目文件预处理
        { CustomTaskStatus.TranscodingProgram, (0.0,  30.0) },
        // 文件传输
        { CustomTaskStatus.TransferingFile, (30.0, 100.0) },
    };

    /// <summary>
    /// 返回预处理 + 发布阶段共用的进度区间表（同一引用）。
    /// </summary>
    public static Dictionary<CustomTaskStatus, (double start, double end)> GetProgressRange() => _progressRanges;

    /// <summary>
    /// 将传输阶段原始进度值限定到[0,100]，并转换为全局任务进度百分比。
    /// </summary>
    /// <param name="taskStatus">任务状态</param>
    /// <param name="progress">原始进度值（期望范围通常为[0,100]，允许为负数或超过 100）</param>
    /// <returns>全局任务进度百分比（基于 <see cref="GetProgressRange"/> 的分段表）</returns>
    public static double ResolvePublishOverallProgress(CustomTaskStatus taskStatus, double progress)
    {
        // Out-of-range input is clamped before the band table is applied, so 120 becomes 100 and
        // -5 becomes 0.
        progress = System.Math.Max(0, System.Math.Min(100, progress));
        return ITaskExecutor.CalculateOverallProgress(taskStatus, progress, _progressRanges);
    }

    /// <summary>
    /// Sizes the rectangle to the play list and centres it with integer division; a play list
    /// larger than the screen gives a negative X or Y.
    /// </summary>
    public static PlayRect getPreviewRect(PlayListData playListModel)
    {
        // 根据当前要发布的节目的大小进行设置
        PlayRect rect = new PlayRect();
        // The casts drop any fractional part of the play list size.
        rect.Width = (int)playListModel.Width;
        rect.Height = (int)playListModel.Height;
        //rect设置坐标为屏幕中心位置
        rect.X = System.Windows.Forms.Screen.PrimaryScreen.Bounds.Width / 2 - rect.Width / 2;
        // The extra 15 lifts the rectangle above true centre. For a 1920 by 1080 screen and a 1280
        // by 720 play list, X is 960 - 640 = 320 and Y is 540 - 360 - 15 = 165.
        rect.Y = System.Windows.Forms.Screen.PrimaryScreen.Bounds.Height / 2 - rect.Height / 2 - 15;
        return rect;
    }
}
