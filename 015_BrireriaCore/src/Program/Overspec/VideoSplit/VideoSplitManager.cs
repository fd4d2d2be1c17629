/*
 * Decides which video widgets in a set of playlists are too wide to play whole, and splits them
 * into segment files through the CbbOfSpecMedia interface, whose callbacks hand back UTF-8 strings
 * as pointers. BuildVideoSplitPreparationDecision only analyses, and touches no files. It indexes
 * original media info by mediaExtend and finds over-spec media whose codec, postfix, frame rate or
 * byte rate changed. It also finds video widgets whose layout width and source width both exceed
 * VideoSplitWidthThreshold, and reports where those two sets overlap. SplitVideosAndWriteSegments
 * does the work. For each candidate in turn it probes the file, asks CBB to check and compute
 * segments, splits into a temp folder, moves the results to the final folder and stores the
 * segment list on the widget. Each CBB call reports through a callback that sets an int flag,
 * which the calling thread waits on with WaitForFlag, and cancellation of the
 * CancellationTokenSource is passed on to CBB.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Config;
using Newtonsoft.Json;
using Brireria.Base.Log;
using Brireria.Base.Overspec;
using Brireria.Base.Uitls;
using Brireria.Base.Utils.Helper;
using Brireria.Core.Device.Log;
using Brireria.Core.Program.Helper;
using Brireria.Core.Program.Model.Data;
using Brireria.Core.Program.Overspec.DAL;
using Brireria.Core.Program.Publish;
using Brireria.Core.TaskCenter;
using Brireria.ProgramManager.Models.JsonModel;
using MediaInfo = Brireria.Core.Program.Overspec.DAL.MediaInfo;

namespace Brireria.Core.Program.Overspec.VideoSplit;

/// <summary>
/// Declares no fields besides the constant threshold, and every step passes its data through
/// parameters and small private records. The public entry points are the analysis pair
/// BuildVideoSplitPreparationDecision and LogVideoSplitPreparationDecision, and
/// SplitVideosAndWriteSegments, which writes WidgetData.Segments on the playlists it is given.
/// </summary>
public sealed class VideoSplitManager
{
    /// <summary>
    /// Width limit in pixels used by every width test in this class. All tests are strict, so a
    /// width of exactly 4096 never leads to a split while 4097 does. Layout widths are rounded to
    /// int before they are compared.
    /// </summary>
    public const int VideoSplitWidthThreshold = 4096;

    /// <summary>
    /// Computes counts and widget UUID sets without touching any files.
    /// NonResolutionOverSpecWidgetUuids keeps only UUIDs that are both non-resolution over-spec and
    /// split candidates, so NonResolutionOverSpecMediaCount is the size of that intersection and
    /// not of the full non-resolution set. Example: non-resolution {A,B,C} and candidates {B,C,D}
    /// give the set {B,C}, a count of 2 and a SplitCandidateCount of 3.
    /// </summary>
    public VideoSplitPreparationDecision BuildVideoSplitPreparationDecision(
        List<PlayListData> playListDatas,
        List<ProgramData> overSpecProgramDatas,
        IReadOnlyCollection<MediaInfo> originMediaInfos)
    {
        // Origin media are keyed by mediaExtend. The over-spec pass matches that key against
        // over-spec mediaExtend values, and the candidate pass matches it against widget UUID
        // strings.
        var originByWidgetUuid = BuildOriginMediaInfoIndexByWidgetUuid(originMediaInfos);
        var nonResolutionOverSpec = GetNonResolutionOverSpecWidgetUuids(overSpecProgramDatas, originByWidgetUuid);
        var splitCandidates = GetSplitCandidateWidgetUuids(playListDatas, originByWidgetUuid);
        var intersection = new HashSet<string>(nonResolutionOverSpec.Intersect(splitCandidates));

        return new VideoSplitPreparationDecision(
            OverSpecProgramCount: overSpecProgramDatas.Count,
            NonResolutionOverSpecMediaCount: intersection.Count,
            SplitCandidateCount: splitCandidates.Count,
            NonResolutionOverSpecWidgetUuids: intersection,
            SplitCandidateWidgetUuids: splitCandidates);
    }

    /// <summary>
    /// Writes one info line with the three counts. It then writes, at debug level, up to 50 UUIDs
    /// from each set through LogVideoSplitDecisionSetDetail.
    /// </summary>
    public void LogVideoSplitPreparationDecision(VideoSplitPreparationDecision decision)
    {
        NLogHelper.LogInfo(
            LogModuleType.OverspecMedia,
            $"VideoSplit Decision: overSpecPrograms={decision.OverSpecProgramCount}, " +
            $"nonResolutionOverSpecMedia={decision.NonResolutionOverSpecMediaCount}, " +
            $"splitCandidates={decision.SplitCandidateCount}");

        LogVideoSplitDecisionSetDetail("nonResolutionOverSpecWidgetUuids", decision.NonResolutionOverSpecWidgetUuids);
        LogVideoSplitDecisionSetDetail("splitCandidateWidgetUuids", decision.SplitCandidateWidgetUuids);
    }

    /// <summary>
    /// Logs a null or empty set as "empty". Otherwise it joins the first 50 values and appends how
    /// many were left out. Example: 73 values log count=73, then 50 comma-separated items, then the
    /// suffix " ...(+23)".
    /// </summary>
    private static void LogVideoSplitDecisionSetDetail(string name, IReadOnlyCollection<string> values)
    {
        if (values == null || values.Count == 0)
        {
            NLogHelper.LogDebug(
                LogModuleType.OverspecMedia,
                $"VideoSplit {name}: empty");
            return;
        }

        var preview = values.Take(50);
        var content = string.Join(",", preview);
        var suffix = values.Count > 50 ? $" ...(+{values.Count - 50})" : string.Empty;

        NLogHelper.LogDebug(
            LogModuleType.OverspecMedia,
            $"VideoSplit {name}: count={values.Count}, items={content}{suffix}");
    }

    /// <summary>
    /// Builds the lookup used by both analysis passes. Null entries and entries with an empty
    /// mediaExtend are skipped. When two entries share a mediaExtend, the indexer assignment keeps
    /// the later one instead of throwing as Dictionary.Add would.
    /// </summary>
    private static Dictionary<string, MediaInfo> BuildOriginMediaInfoIndexByWidgetUuid(
        IReadOnlyCollection<MediaInfo> originMediaInfos)
    {
        var originByWidgetUuid = new Dictionary<string, MediaInfo>();
        foreach (var item in originMediaInfos)
        {
            if (item != null && !string.IsNullOrEmpty(item.mediaExtend))
            {
                originByWidgetUuid[item.mediaExtend] = item;
            }
        }
        return originByWidgetUuid;
    }

    /// <summary>
    /// Walks program, then page item, then window, then OverSpecInfos. It collects the mediaExtend
    /// of each over-spec entry whose origin, found by the same mediaExtend, differs in something
    /// other than size. Programs with null PageItems are skipped. The HashSet removes duplicates
    /// when the same media appears in several windows or programs.
    /// </summary>
    private static HashSet<string> GetNonResolutionOverSpecWidgetUuids(
        List<ProgramData> overSpecProgramDatas,
        Dictionary<string, MediaInfo> originByWidgetUuid)
    {
        NLogHelper.LogDebug(
            LogModuleType.OverspecMedia,
            $"VideoSplit TestCase2: Starting non-resolution over-spec identification");

        var result = new HashSet<string>();
        foreach (var program in overSpecProgramDatas)
        {
            if (program?.PageItems == null)
            {
                continue;
            }

            foreach (var pageItem in program.PageItems)
            {
                ProcessPageItemForNonResolutionOverSpec(pageItem, originByWidgetUuid, result);
            }
        }

        NLogHelper.LogDebug(
            LogModuleType.OverspecMedia,
            $"VideoSplit TestCase2: Non-resolution over-spec identification completed, " +
            $"nonResolutionOverSpecCount={result.Count}");

        // Only the first 10 UUIDs are logged, in the set's enumeration order.
        if (result.Count > 0)
        {
            var sample = result.Take(10);
            NLogHelper.LogDebug(
                LogModuleType.OverspecMedia,
                $"VideoSplit TestCase2: Non-resolution over-spec widgetUuids (first 10): {string.Join(", ", sample)}");
        }

        return result;
    }

    /// <summary>
    /// A null page item, null PageInfo or null window list ends this page item quietly, so one
    /// malformed entry does not stop the scan of the rest.
    /// </summary>
    private static void ProcessPageItemForNonResolutionOverSpec(
        PageItem pageItem,
        Dictionary<string, MediaInfo> originByWidgetUuid,
        HashSet<string> result)
    {
        var windows = pageItem?.PageInfo?.WindowInfoList;
        if (windows == null)
        {
            return;
        }

        foreach (var window in windows)
        {
            ProcessWindowForNonResolutionOverSpec(window, originByWidgetUuid, result);
        }
    }

    /// <summary>
    /// An over-spec entry counts only if its mediaExtend is non-empty and also present in the
    /// origin index. Entries without a matching origin are ignored rather than treated as changed.
    /// </summary>
    private static void ProcessWindowForNonResolutionOverSpec(
        WindowInfo window,
        Dictionary<string, MediaInfo> originByWidgetUuid,
        HashSet<string> result)
    {
        var overSpecInfos = window?.OverSpecInfos;
        if (overSpecInfos == null)
        {
            return;
        }

        foreach (var overSpec in overSpecInfos)
        {
            if (overSpec != null && !string.IsNullOrEmpty(overSpec.mediaExtend) &&
                originByWidgetUuid.TryGetValue(overSpec.mediaExtend, out var origin) &&
                IsNonResolutionOverSpec(origin, overSpec))
            {
                result.Add(overSpec.mediaExtend);
            }
        }
    }

    /// <summary>
    /// Returns true when codec, postfix, frame rate or byte rate differ, compared as strings
    /// ignoring case. Width and height are not compared, so a change in size alone gives false.
    /// Example: origin FPS "30" and over-spec FPS "25", with everything else equal, gives true.
    /// Because the values are compared as text, "30" and "30.0" also count as different.
    /// </summary>
    private static bool IsNonResolutionOverSpec(MediaInfo origin, MediaInfo overSpecMedia)
    {
        return !string.Equals(origin.Codec, overSpecMedia.Codec, StringComparison.OrdinalIgnoreCase) ||
               !string.Equals(origin.Postfix, overSpecMedia.Postfix, StringComparison.OrdinalIgnoreCase) ||
               !string.Equals(origin.FramesPerSecond, overSpecMedia.FramesPerSecond, StringComparison.OrdinalIgnoreCase) ||
               !string.Equals(origin.ByteRate, overSpecMedia.ByteRate, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Scans every scene page of every playlist, checking loose page widgets and container widgets
    /// separately. It returns the UUID strings of video widgets that pass both a layout width test
    /// and an origin media width test. Playlists with null SceneItems and scenes without a Page are
    /// skipped.
    /// </summary>
    private static HashSet<string> GetSplitCandidateWidgetUuids(
        List<PlayListData> playListDatas,
        Dictionary<string, MediaInfo> originByWidgetUuid)
    {
        NLogHelper.LogDebug(
            LogModuleType.OverspecMedia,
            $"VideoSplit TestCase2: Starting split candidate identification");

        var result = new HashSet<string>();
        foreach (var playList in playListDatas)
        {
            if (playList?.SceneItems == null)
            {
                continue;
            }

            foreach (var scene in playList.SceneItems)
            {
                var page = scene?.Page;
                if (page != null)
                {
                    CheckPageWidgetsForSplitCandidates(page.Widgets, originByWidgetUuid, result);
                    CheckContainerWidgetsForSplitCandidates(page.WidgetContainers, originByWidgetUuid, result);
                }
            }
        }

        NLogHelper.LogDebug(
            LogModuleType.OverspecMedia,
            $"VideoSplit TestCase2: Split candidate identification completed, " +
            $"splitCandidateCount={result.Count}, threshold={VideoSplitWidthThreshold}");

        if (result.Count > 0)
        {
            var sample = result.Take(10);
            NLogHelper.LogDebug(
                LogModuleType.OverspecMedia,
                $"VideoSplit TestCase2: Split candidate widgetUuids (first 10): {string.Join(", ", sample)}");
        }

        return result;
    }

    /// <summary>
    /// For a page-level widget, both widths must exceed the threshold: first its own rounded layout
    /// width, then the Width recorded for it in the origin index. Example: a widget laid out 7680
    /// wide whose origin Width is "3840" is skipped, while one whose origin Width is "7680" is
    /// added. Only Type exactly "VIDEO", which is case-sensitive, is considered, and a null widget
    /// fails that test through the null-conditional.
    /// </summary>
    private static void CheckPageWidgetsForSplitCandidates(
        ObservableCollection<WidgetData> widgets,
        Dictionary<string, MediaInfo> originByWidgetUuid,
        HashSet<string> result)
    {
        if (widgets == null)
        {
            return;
        }

        foreach (var widget in widgets)
        {
            if (widget?.Type != "VIDEO")
            {
                continue;
            }

            if (!TryGetWidgetWidth(widget, out var windowWidth))
            {
                continue;
            }

            if (windowWidth <= VideoSplitWidthThreshold)
            {
                continue;
            }

            if (!TryGetVideoWidth(widget, originByWidgetUuid, out var videoWidth))
            {
                continue;
            }

            if (videoWidth > VideoSplitWidthThreshold)
            {
                // Uuid is a Guid, so ToString gives the same hyphenated form that TryGetVideoWidth
                // used as the lookup key.
                result.Add(widget.Uuid.ToString());
            }
        }
    }

    private static void CheckContainerWidgetsForSplitCandidates(
        ObservableCollection<WidgetContainerData> containers,
        Dictionary<string, MediaInfo> originByWidgetUuid,
        HashSet<string> result)
    {
        // A null container list means the page adds nothing here; loose page widgets were already
        // handled by the caller.
        if (containers == null)
        {
            return;
        }

        foreach (var container in containers)
        {
            AddContainerSplitCandidates(container, originByWidgetUuid, result);
        }
    }

    /// <summary>
    /// For widgets inside a container, the container's layout width stands in for the window width.
    /// The container must exceed the threshold, and after that each video widget is judged only by
    /// its origin media width, never by its own layout.
    /// </summary>
    private static void AddContainerSplitCandidates(
        WidgetContainerData container,
        Dictionary<string, MediaInfo> originByWidgetUuid,
        HashSet<string> result)
    {
        // 获取容器宽度并检查是否超过阈值
        if (!TryGetContainerWidth(container, out var containerWidth))
        {
            return;
        }

        if (containerWidth <= VideoSplitWidthThreshold)
        {
            return;
        }

        // 获取容器中的Widgets并检查
        var widgets = container?.Contents?.Widgets;
        if (widgets == null)
        {
            return;
        }

        // 检查每个widget
        foreach (var widget in widgets)
        {
            TryAddWidgetAsSplitCandidate(widget, originByWidgetUuid, result);
        }
    }

    /// <summary>
    /// Adds a container widget when it is a "VIDEO" widget with an origin entry whose Width parses
    /// to more than the threshold. A missing entry or a non-numeric Width drops the widget without
    /// logging.
    /// </summary>
    private static void TryAddWidgetAsSplitCandidate(
        WidgetData widget,
        Dictionary<string, MediaInfo> originByWidgetUuid,
        HashSet<string> result)
    {
        if (widget == null)
        {
            return;
        }

        // 检查是否为视频widget
        if (widget.Type != "VIDEO")
        {
            return;
        }

        if (!TryGetVideoWidth(widget, originByWidgetUuid, out var widgetWidth))
        {
            return;
        }

        if (widgetWidth <= VideoSplitWidthThreshold)
        {
            return;
        }

        result.Add(widget.Uuid.ToString());
    }

    /// <summary>
    /// Reads Layout.widthNum and rejects a missing layout, NaN, zero or a negative width.
    /// Math.Round uses round-half-to-even here, so 4096.5 becomes 4096 and stays at the threshold,
    /// while 4097.5 becomes 4098 and passes it.
    /// </summary>
    private static bool TryGetContainerWidth(WidgetContainerData container, out int width)
    {
        width = 0;
        var containerLayout = container?.Layout;
        if (containerLayout == null)
        {
            return false;
        }

        var containerWidthDouble = containerLayout.widthNum;
        if (double.IsNaN(containerWidthDouble) || containerWidthDouble <= 0)
        {
            return false;
        }

        width = (int)Math.Round(containerWidthDouble);
        return true;
    }

    /// <summary>
    /// Applies the same rules as TryGetContainerWidth to the widget's own Layout. width is left at
    /// 0 on every false return.
    /// </summary>
    private static bool TryGetWidgetWidth(WidgetData widget, out int width)
    {
        width = 0;
        var widgetLayout = widget?.Layout;
        if (widgetLayout == null)
        {
            return false;
        }

        var widgetWidthDouble = widgetLayout.widthNum;
        if (double.IsNaN(widgetWidthDouble) || widgetWidthDouble <= 0)
        {
            return false;
        }

        width = (int)Math.Round(widgetWidthDouble);
        return true;
    }

    /// <summary>
    /// 获取视频宽度
    /// 从 originByWidgetUuid 字典中获取 widget 对应的原始视频媒体信息
    /// </summary>
    /// <param name="widget">视频组件数据，包含 Uuid 用于在字典中查找原始媒体信息</param>
    /// <param name="originByWidgetUuid">原始媒体信息字典，以 widget.Uuid 为键存储 MediaInfo</param>
    /// <param name="width">输出参数：从原始媒体信息解析得到的视频宽度（像素）</param>
    /// <returns>成功从字典获取原始媒体信息并解析宽度返回 true，否则返回 false</returns>
    private static bool TryGetVideoWidth(
        WidgetData widget,
        Dictionary<string, MediaInfo> originByWidgetUuid,
        out int width)
    {
        width = 0;
        // The key is the widget UUID string, so this finds only origin media whose mediaExtend
        // equals that string. Width is text in MediaInfo: int.TryParse accepts "3840" but rejects
        // an empty value or one with units, and on failure width ends as 0.
        var widgetUuid = widget.Uuid.ToString();
        if (!originByWidgetUuid.TryGetValue(widgetUuid, out MediaInfo? value))
        {
            return false;
        }

        var mediaWidth = value;
        return int.TryParse(mediaWidth.Width, out width);
    }

    /// <summary>
    /// 从转码后的文件获取视频宽度
    /// </summary>
    private static bool TryGetTranscodedVideoWidth(WidgetData widget, out int width)
    {
        // Unlike TryGetVideoWidth, this uses no index. It asks CBB to parse the file at
        // OriginalDataSource, so the width comes from the file itself. A null path returns false
        // without logging; a failed parse logs here, and the caller logs a second line.
        width = 0;
        if (widget.OriginalDataSource == null)
        {
            return false;
        }

        if (!TryGetMediaInfoByFilePath(widget.OriginalDataSource, out MediaInfo? mediaInfo) || mediaInfo == null)
        {
            NLogHelper.LogError(
                LogModuleType.OverspecMedia,
                $"VideoSplit: Failed to get transcoded video width, widgetUuid={widget.Uuid}, " +
                $"originalDataSource={widget.OriginalDataSource}, error=MediaInfo is null");
            return false;
        }

        // mediaInfo is non-null here due to the null check above
        return int.TryParse(mediaInfo.Width, out width);
    }

    /// <summary>
    /// Splits every candidate found by CollectSplitCandidatesByLayout, one at a time and in list
    /// order. The first failure or cancellation stops the loop and is returned. Widgets processed
    /// before it keep their new Segments, and later ones are left untouched. With no candidates it
    /// returns Success before the transcoding wait, so the task manager is neither waited on nor
    /// released.
    /// </summary>
    public OverspecManager.OverSpecCode SplitVideosAndWriteSegments(
        List<PlayListData> playListDatas,
        CancellationTokenSource cancelToken,
        PublishPreprocessCallback progressCallback)
    {
        var splitCandidates = CollectSplitCandidatesByLayout(playListDatas);
        if (splitCandidates.Count == 0)
        {
            NLogHelper.LogInfo(
                LogModuleType.OverspecMedia,
                "VideoSplit: No split candidates found, skip splitting");
            return OverspecManager.OverSpecCode.Success;
        }

        NLogHelper.LogInfo(
            LogModuleType.OverspecMedia,
            $"VideoSplit: Start splitting, total candidates={splitCandidates.Count}");


        // 等待转码信号量（拆分操作需要等待信号量后再开始）
        try
        {
            NLogHelper.LogDebug(
                LogModuleType.OverspecMedia,
                "VideoSplit TestCase6: Waiting for transcoding semaphore (split operation)");
            // If the wait throws OperationCanceledException, the method returns from the catch
            // before reaching the try/finally below. ReleaseTranscoding is therefore called only
            // on paths that got past this wait.
            var taskManager = PublichTaskManager.GetInstance();
            taskManager.WaitForTranscodingAsync(cancelToken.Token);
            NLogHelper.LogDebug(
                LogModuleType.OverspecMedia,
                "VideoSplit TestCase6: Acquired transcoding semaphore (split operation)");
        }
        catch (OperationCanceledException)
        {
            NLogHelper.LogDebug(
                LogModuleType.OverspecMedia,
                "VideoSplit TestCase6: Cancelled while waiting for semaphore (split operation)");
            return OverspecManager.OverSpecCode.Error_TransCodeCancel;
        }

        try
        {
            var total = splitCandidates.Count;
            for (var i = 0; i < total; i++)
            {
                // Cancellation is polled before each video. When it is set, CBB is told to cancel
                // through nCancelMediaTranscoding with a callback that ignores its result, and
                // Error_TransCodeCancel is returned at once.
                if (cancelToken.IsCancellationRequested)
                {
                    NLogHelper.LogDebug(
                        LogModuleType.OverspecMedia,
                        $"VideoSplit TestCase7: Cancellation requested, cancelling split operation, " +
                        $"video {i + 1}/{total}, widgetUuid={splitCandidates[i].Widget.Uuid}");
                    CbbOfSpecMedia.Instance.nCancelMediaTranscoding(true, (code, data) => { });
                    NLogHelper.LogDebug(
                        LogModuleType.OverspecMedia,
                        $"VideoSplit TestCase7: nCancelMediaTranscoding called for split operation");
                    return OverspecManager.OverSpecCode.Error_TransCodeCancel;
                }

                var candidate = splitCandidates[i];
                NLogHelper.LogInfo(
                    LogModuleType.OverspecMedia,
                    $"VideoSplit: Processing video {i + 1}/{total}, widgetUuid={candidate.Widget.Uuid}, windowWidth={candidate.WindowWidth}");

                // index and total are passed on so that each video's progress fills its own slice
                // of the overall range; see ProcessSplitProgress.
                var ret = SplitSingleVideoAndWriteSegments(candidate.Widget, candidate.WindowWidth, cancelToken,
                    progressCallback, i, total);
                if (ret != OverspecManager.OverSpecCode.Success)
                {
                    NLogHelper.LogError(
                        LogModuleType.OverspecMedia,
                        $"VideoSplit: Failed to split video {i + 1}/{total}, widgetUuid={candidate.Widget.Uuid}, ret={ret}");
                    return ret;
                }

                NLogHelper.LogInfo(
                    LogModuleType.OverspecMedia,
                    $"VideoSplit: Successfully split video {i + 1}/{total}, widgetUuid={candidate.Widget.Uuid}");
            }

            NLogHelper.LogInfo(
                LogModuleType.OverspecMedia,
                $"VideoSplit: All videos split successfully, total={total}");
            return OverspecManager.OverSpecCode.Success;
        }
        finally
        {
            // Runs on every return inside the loop, including cancellation and failure, so each
            // path that reached this try releases what it waited for.
            NLogHelper.LogDebug(
                LogModuleType.OverspecMedia,
                "VideoSplit TestCase6: Releasing transcoding semaphore (split operation)");
            var taskManager = PublichTaskManager.GetInstance();
            taskManager.ReleaseTranscoding();
        }
    }

    /// <summary>
    /// Differs from GetSplitCandidateWidgetUuids in where the video width comes from. Here the
    /// width is read by parsing each widget's OriginalDataSource file through CBB, which is one
    /// blocking call per video widget that passes its layout test. Each candidate pairs the widget
    /// with the window width used later for the split decision. A page's loose widgets are added
    /// before its container widgets.
    /// </summary>
    private List<SplitCandidate> CollectSplitCandidatesByLayout(List<PlayListData> playListDatas)
    {
        NLogHelper.LogDebug(
            LogModuleType.OverspecMedia,
            $"VideoSplit TestCase4: Starting CollectSplitCandidatesByLayout, playListCount={playListDatas.Count}");

        var list = new List<SplitCandidate>();
        foreach (var playList in playListDatas)
        {
            if (playList?.SceneItems == null)
            {
                continue;
            }

            foreach (var scene in playList.SceneItems)
            {
                var page = scene?.Page;
                if (page != null)
                {
                    AddPageSplitCandidates(page, list);
                }
            }
        }

        NLogHelper.LogDebug(
            LogModuleType.OverspecMedia,
            $"VideoSplit TestCase4: CollectSplitCandidatesByLayout completed, " +
            $"splitCandidateCount={list.Count}, threshold={VideoSplitWidthThreshold}");

        // Log sample candidates (first 5) for debugging
        if (list.Count > 0)
        {
            // Only the first five candidates are logged, in list order.
            for (var i = 0; i < Math.Min(5, list.Count); i++)
            {
                var sample = list[i];
                NLogHelper.LogDebug(
                    LogModuleType.OverspecMedia,
                    $"VideoSplit TestCase4: Split candidate[{i}], widgetUuid={sample.Widget.Uuid}, " +
                    $"windowWidth={sample.WindowWidth}");
            }
        }

        return list;
    }

    private void AddPageSplitCandidates(PageData page, List<SplitCandidate> list)
    {
        // 先检查页面级别的Widgets
        AddPageWidgetsSplitCandidates(page.Widgets, list);

        // 检查容器中的Widgets
        AddContainersSplitCandidates(page.WidgetContainers, list);
    }

    // 添加页面级别的Widgets到候选列表
    private void AddPageWidgetsSplitCandidates(ObservableCollection<WidgetData>? widgets, List<SplitCandidate> list)
    {
        if (widgets == null) return;

        foreach (var widget in widgets)
        {
            if (TryBuildSplitCandidateFromWidget(widget, out var candidate))
            {
                list.Add(candidate);
            }
        }
    }

    // 添加容器中的Widgets到候选列表
    private void AddContainersSplitCandidates(ObservableCollection<WidgetContainerData>? containers, List<SplitCandidate> list)
    {
        if (containers == null) return;

        foreach (var container in containers)
        {
            AddContainerSplitCandidatesForLayout(container, list);
        }
    }

    // 添加单个容器中的Widgets到候选列表（用于具有Contents的容器类型）
    private void AddContainerSplitCandidatesForLayout(WidgetContainerData container, List<SplitCandidate> list)
    {
        // 获取容器布局宽度并检查是否超过阈值
        if (!TryGetContainerWidth(container, out var containerWidth))
        {
            return;
        }

        // A container at or below the threshold contributes nothing, however wide its videos are.
        if (containerWidth <= VideoSplitWidthThreshold)
        {
            return;
        }

        // 获取容器中的Widgets并检查
        var widgets = container?.Contents?.Widgets;
        if (widgets == null)
        {
            return;
        }

        foreach (var widget in widgets)
        {
            // Widgets without OriginalDataSource are skipped here, because the file width is read
            // from that path.
            if (widget == null || widget.Type != "VIDEO" || widget.OriginalDataSource == null)
            {
                continue;
            }

            // 优先检查转码后的视频宽度
            if (!TryGetTranscodedVideoWidth(widget, out var transcodedWidth))
            {
                NLogHelper.LogError(
                    LogModuleType.OverspecMedia,
                    $"VideoSplit: Failed to get transcoded video width, widgetUuid={widget.Uuid}, " +
                    $"originalDataSource={widget.OriginalDataSource}");
                continue;
            }

            // 转码宽度<=阈值：不拆分，也不加入 candidates
            if (transcodedWidth <= VideoSplitWidthThreshold)
            {
                NLogHelper.LogInfo(
                    LogModuleType.OverspecMedia,
                    $"VideoSplit: Transcoded video width <= threshold, skip splitting, " +
                    $"widgetUuid={widget.Uuid}, transcodedWidth={transcodedWidth}, threshold={VideoSplitWidthThreshold}");
                continue;
            }

            // The candidate records containerWidth, not the widget's own layout width, as its
            // window width.
            list.Add(new SplitCandidate(widget, containerWidth));
        }
    }

    /// <summary>
    /// Builds a candidate for a page-level widget. The out value is first set to a throwaway
    /// SplitCandidate because an out parameter must be assigned on every path; callers use it only
    /// when true is returned. A widget qualifies only if it is "VIDEO", has an OriginalDataSource,
    /// has a layout width that rounds above the threshold, and has a parsed file width also above
    /// it. Example: layout 8192 with file width 3840 gives false, while layout 8192 with file width
    /// 7680 gives WindowWidth 8192.
    /// </summary>
    private static bool TryBuildSplitCandidateFromWidget(WidgetData widget, out SplitCandidate candidate)
    {
        candidate = new SplitCandidate(new WidgetData(), 0);

        if (widget == null || widget.Type != "VIDEO" || widget.OriginalDataSource == null)
        {
            return false;
        }

        if (!TryGetWidgetWidth(widget, out var windowWidth))
        {
            return false;
        }

        if (windowWidth <= VideoSplitWidthThreshold)
        {
            return false;
        }

        // 优先检查转码后的视频宽度
        if (!TryGetTranscodedVideoWidth(widget, out var transcodedWidth))
        {
            NLogHelper.LogError(
                LogModuleType.OverspecMedia,
                $"VideoSplit: Failed to get transcoded video width, widgetUuid={widget.Uuid}, " +
                $"originalDataSource={widget.OriginalDataSource}");
            return false;
        }

        if (transcodedWidth <= VideoSplitWidthThreshold)
        {
            NLogHelper.LogError(
                LogModuleType.OverspecMedia,
                $"VideoSplit: Transcoded video width <= threshold, skip splitting, " +
                $"widgetUuid={widget.Uuid}, transcodedWidth={transcodedWidth}, threshold={VideoSplitWidthThreshold}");
            return false;
        }

        candidate = new SplitCandidate(widget, windowWidth);
        return true;
    }

    /// <summary>
    /// Handles one video in a fixed order: prepare inputs, run the CBB split check, compute
    /// segments from the check result, pick a progress slice, then split or reuse existing files.
    /// Only after all of that are the segments written onto the widget. Each step's failure code is
    /// returned unchanged and the widget is left as it was. NeedSplit false returns Success and
    /// leaves Segments untouched.
    /// </summary>
    private OverspecManager.OverSpecCode SplitSingleVideoAndWriteSegments(
        WidgetData widget,
        int windowWidth,
        CancellationTokenSource cancelToken,
        PublishPreprocessCallback progressCallback,
        int index,
        int total)
    {
        // 使用与VideoSplitManager相同的NLog模块
        var logModuleType = LogModuleType.OverspecMedia;
        NLogHelper.LogInfo(
            logModuleType,
            $"VideoSplit: ===== Starting single video split process =====, " +
            $"widgetUuid={widget.Uuid}, index={index + 1}/{total}, windowWidth={windowWidth}");

        // Parses the file again, and decides NeedSplit from the file width and the window width
        // passed in, so each candidate is rechecked against the file as it is at this moment.
        var prepareResult = TryPrepareSplitInputs(widget, windowWidth);
        if (prepareResult.Result != OverspecManager.OverSpecCode.Success)
        {
            NLogHelper.LogError(
                logModuleType,
                $"VideoSplit: Prepare split inputs failed, widgetUuid={widget.Uuid}, result={prepareResult.Result}");
            return prepareResult.Result;
        }

        if (!prepareResult.NeedSplit)
        {
            NLogHelper.LogInfo(
                logModuleType,
                $"VideoSplit: Skipping split as video/window width <= threshold, widgetUuid={widget.Uuid}");
            return OverspecManager.OverSpecCode.Success;
        }

        NLogHelper.LogDebug(
            logModuleType,
            $"VideoSplit TestCase4: Starting TryRunSplitCheck, widgetUuid={widget.Uuid}");
        // The check request is a copy of the prepared media info with a CBB media path attached.
        // CheckReq and CheckRes come back as separate objects so they can be compared below.
        var checkRunResult = TryRunSplitCheck(widget, prepareResult.MediaInfo);
        if (checkRunResult.Result != OverspecManager.OverSpecCode.Success)
        {
            NLogHelper.LogError(
                logModuleType,
                $"VideoSplit TestCase4: Split check failed, widgetUuid={widget.Uuid}, result={checkRunResult.Result}");
            return checkRunResult.Result;
        }

        NLogHelper.LogDebug(
            logModuleType,
            $"VideoSplit TestCase4: TryRunSplitCheck completed, widgetUuid={widget.Uuid}, " +
            $"nCheckSplitVideoMediaInfo called successfully");

        // 拆分检查要求转码后的视频分辨率必须和原分辨率一致，而采用阶段B转码后得到的
        // 分辨率信息是正确的，因此这里用转码后的检查结果做后续计算
        var checkReqMediaInfo = checkRunResult.CheckRes;
        // IsSameResolution also compares codec, postfix, frame rate and byte rate, so this line is
        // logged when any of those differ, not only the size.
        if (!IsSameResolution(checkRunResult.CheckReq, checkRunResult.CheckRes))
        {
            NLogHelper.LogInfo(
                logModuleType,
                $"VideoSplit: Using check result from StageB transcode, widgetUuid={widget.Uuid}, " +
                $"original={checkRunResult.CheckReq.Width}x{checkRunResult.CheckReq.Height}" +
                $"({checkRunResult.CheckReq.Codec}/{checkRunResult.CheckReq.Postfix}), " +
                $"transcoded={checkRunResult.CheckRes.Width}x{checkRunResult.CheckRes.Height}" +
                $"({checkRunResult.CheckRes.Codec}/{checkRunResult.CheckRes.Postfix})");
        }

        NLogHelper.LogDebug(
            logModuleType,
            $"VideoSplit TestCase4: Starting TryCalcSegments, widgetUuid={widget.Uuid}");
        // TryCalcSegments returns Success only with at least one segment, which keeps the
        // Segments[0] read further down in range.
        var segmentsResult = TryCalcSegments(checkReqMediaInfo, widget.Uuid);
        if (segmentsResult.Result != OverspecManager.OverSpecCode.Success)
        {
            NLogHelper.LogError(
                logModuleType,
                $"VideoSplit TestCase4: Calculate segments failed, widgetUuid={widget.Uuid}, result={segmentsResult.Result}");
            return segmentsResult.Result;
        }

        NLogHelper.LogDebug(
            logModuleType,
            $"VideoSplit TestCase4: TryCalcSegments completed, widgetUuid={widget.Uuid}, " +
            $"segmentCount={segmentsResult.Segments.Count}, nCalcSplitVideoInfoExp called successfully");

        // Computed only after the check and segment steps succeed, so a failed video never reports
        // split progress.
        var progressRange = CalculateSplitProgressRange(widget, index, total);
        NLogHelper.LogDebug(
            logModuleType,
            $"VideoSplit: Progress range calculated, widgetUuid={widget.Uuid}, " +
            $"progressBase={progressRange.ProgressBase}, progressRange={progressRange.ProgressRange}, " +
            $"needTranscode={!string.IsNullOrEmpty(widget.TemporiginalDataSource) || widget.specMediaTranscodingReJson != null}");

        // The same Segments list object is passed to the split and later stored on the widget. The
        // names used for the files are therefore the names kept on the widget.
        var executeRet = ExecuteOrSkipSplit(new SplitExecutionContext(
            widget,
            segmentsResult.Segments,
            cancelToken,
            progressCallback,
            index,
            total,
            progressRange.ProgressBase,
            progressRange.ProgressRange));
        if (executeRet != OverspecManager.OverSpecCode.Success)
        {
            NLogHelper.LogError(
                logModuleType,
                $"VideoSplit: Execute or skip split failed, widgetUuid={widget.Uuid}, result={executeRet}");
            return executeRet;
        }

        // Assigned only after ExecuteOrSkipSplit returns Success, whether the files were produced
        // now or already existed.
        widget.Segments = segmentsResult.Segments;
        NLogHelper.LogInfo(
            logModuleType,
            $"VideoSplit TestCase4: Segments written to widget, widgetUuid={widget.Uuid}, " +
            $"segmentCount={segmentsResult.Segments.Count}, index={index + 1}/{total}");

        // 记录第一个切图片段的信息
        var firstSegment = segmentsResult.Segments[0];
        NLogHelper.LogDebug(
            logModuleType,
            $"VideoSplit TestCase4: First segment info, index={firstSegment.Index}, " +
            $"x={firstSegment.X}, y={firstSegment.Y}, width={firstSegment.Width}, " +
            $"height={firstSegment.Height}, name={firstSegment.Name}");

        NLogHelper.LogInfo(
            logModuleType,
            $"VideoSplit: ===== Single video split process completed successfully =====, " +
            $"widgetUuid={widget.Uuid}, segmentCount={segmentsResult.Segments.Count}, index={index + 1}/{total}");
        return OverspecManager.OverSpecCode.Success;
    }

    /// <summary>
    /// 尝试准备拆图输入数据
    /// 包括：获取原始文件路径、解析媒体信息、验证视频宽度、计算窗口宽度、设置是否需要拆图等
    /// </summary>
    /// <param name="widget">组件数据，包含原始媒体文件路径信息</param>
    /// <param name="windowWidth">窗口宽度（像素），用于判断是否需要拆图</param>
    /// <returns>包含首结果码、媒体信息和是否需要拆图标志的准备结果</returns>
    /// <remarks>
    /// 结果码说明：
    /// - OverSpecCode.Success：执行成功（可能不需要拆图）
    /// - OverSpecCode.Error_TransCodeFailed：媒体信息解析失败
    /// </remarks>
    private static SplitPrepareResult TryPrepareSplitInputs(WidgetData widget, int windowWidth)
    {
        NLogHelper.LogDebug(
            LogModuleType.OverspecMedia,
            $"VideoSplit TestCase4: Starting TryPrepareSplitInputs, widgetUuid={widget.Uuid}, " +
            $"windowWidth={windowWidth}, threshold={VideoSplitWidthThreshold}");

        // A missing OriginalDataSource is not treated as an error. It returns Success with an
        // empty MediaInfo and NeedSplit false, so the caller skips this widget and the run
        // continues.
        if (widget.OriginalDataSource == null)
        {
            NLogHelper.LogWarn(
                LogModuleType.OverspecMedia,
                $"VideoSplit TestCase4: Widget OriginalDataSource is null, widgetUuid={widget.Uuid}");
            return new SplitPrepareResult(OverspecManager.OverSpecCode.Success, new MediaInfo(), false);
        }

        NLogHelper.LogDebug(
            LogModuleType.OverspecMedia,
            $"VideoSplit TestCase4: Parsing media info, widgetUuid={widget.Uuid}, filePath={widget.OriginalDataSource}");
        // Only a failed or null CBB parse is an error here, and its Error_TransCodeFailed stops
        // the whole split run.
        if (!TryGetMediaInfoByFilePath(widget.OriginalDataSource, out var mediaInfo) || mediaInfo == null)
        {
            NLogHelper.LogError(
                LogModuleType.OverspecMedia,
                $"VideoSplit TestCase4: Failed to parse media info, widgetUuid={widget.Uuid}, filePath={widget.OriginalDataSource}");
            return new SplitPrepareResult(OverspecManager.OverSpecCode.Error_TransCodeFailed, new MediaInfo(), false);
        }

        NLogHelper.LogInfo(
            LogModuleType.OverspecMedia,
            $"VideoSplit TestCase4: Media info parsed, widgetUuid={widget.Uuid}, " +
            $"Width={mediaInfo.Width}, Height={mediaInfo.Height}, Codec={mediaInfo.Codec}, " +
            $"Postfix={mediaInfo.Postfix}, FPS={mediaInfo.FramesPerSecond}, ByteRate={mediaInfo.ByteRate}");

        // A Width that does not parse as an integer is treated like a narrow video: Success, no
        // split, and the parsed info is still returned.
        if (!int.TryParse(mediaInfo.Width, out var videoWidth))
        {
            NLogHelper.LogWarn(
                LogModuleType.OverspecMedia,
                $"VideoSplit TestCase4: Invalid video width, widgetUuid={widget.Uuid}, width={mediaInfo.Width}");
            return new SplitPrepareResult(OverspecManager.OverSpecCode.Success, mediaInfo, false);
        }

        // Both widths must exceed the threshold. Example: file width 7680 with window width 3840
        // gives no split; 7680 with 7680 gives NeedSplit true.
        if (videoWidth <= VideoSplitWidthThreshold)
        {
            NLogHelper.LogDebug(
                LogModuleType.OverspecMedia,
                $"VideoSplit TestCase4: Video width <= threshold, skip splitting, widgetUuid={widget.Uuid}, " +
                $"videoWidth={videoWidth}, threshold={VideoSplitWidthThreshold}, needSplit=false");
            return new SplitPrepareResult(OverspecManager.OverSpecCode.Success, mediaInfo, false);
        }

        if (windowWidth <= VideoSplitWidthThreshold)
        {
            NLogHelper.LogDebug(
                LogModuleType.OverspecMedia,
                $"VideoSplit TestCase4: Window width <= threshold, skip splitting, widgetUuid={widget.Uuid}, " +
                $"windowWidth={windowWidth}, threshold={VideoSplitWidthThreshold}, needSplit=false");
            return new SplitPrepareResult(OverspecManager.OverSpecCode.Success, mediaInfo, false);
        }

        NLogHelper.LogDebug(
            LogModuleType.OverspecMedia,
            $"VideoSplit TestCase4: Video needs splitting, widgetUuid={widget.Uuid}, " +
            $"videoWidth={videoWidth}, windowWidth={windowWidth}, threshold={VideoSplitWidthThreshold}, needSplit=true");

        return new SplitPrepareResult(OverspecManager.OverSpecCode.Success, mediaInfo, true);
    }

    /// <summary>
    /// Builds the request for nCheckSplitVideoMediaInfo as a copy of the parsed media info whose
    /// MediaPath comes from ResolveMediaPathForCbb. On either failure, CheckReq and CheckRes both
    /// hold the request, so callers always get non-null MediaInfo values next to the error code.
    /// </summary>
    private static SplitCheckResult TryRunSplitCheck(WidgetData widget, MediaInfo mediaInfo)
    {
        var inputPath = widget.OriginalDataSource ?? string.Empty;
        // The CBB media path may be a name rather than a file path, while the later split still
        // reads OriginalDataSource directly. A null OriginalDataSource becomes an empty string
        // before the MD5 fallback.
        var mediaPath = ResolveMediaPathForCbb(widget, inputPath, mediaInfo.Postfix);
        var checkReq = CopyWithMediaPath(mediaInfo, mediaPath);

        NLogHelper.LogDebug(
            LogModuleType.OverspecMedia,
            $"VideoSplit TestCase4: Starting split check (nCheckSplitVideoMediaInfo), widgetUuid={widget.Uuid}, " +
            $"inputPath={inputPath}, mediaPath={mediaPath}, " +
            $"originalMediaInfo=Width={mediaInfo.Width}, Height={mediaInfo.Height}, " +
            $"Codec={mediaInfo.Codec}, Postfix={mediaInfo.Postfix}");

        if (!TryCheckSplitVideoMediaInfo(checkReq, out var checkRes))
        {
            NLogHelper.LogError(
                LogModuleType.OverspecMedia,
                $"VideoSplit TestCase4: nCheckSplitVideoMediaInfo failed, widgetUuid={widget.Uuid}, " +
                $"mediaPath={mediaPath}");
            return new SplitCheckResult(
                OverspecManager.OverSpecCode.Error_TransCodeFailed, mediaPath, checkReq, checkReq);
        }

        if (checkRes == null)
        {
            NLogHelper.LogError(
                LogModuleType.OverspecMedia,
                $"VideoSplit TestCase4: nCheckSplitVideoMediaInfo returned null, widgetUuid={widget.Uuid}, " +
                $"mediaPath={mediaPath}");
            return new SplitCheckResult(
                OverspecManager.OverSpecCode.Error_TransCodeFailed, mediaPath, checkReq, checkReq);
        }

        var resolutionChanged = !IsSameResolution(checkReq, checkRes);
        NLogHelper.LogDebug(
            LogModuleType.OverspecMedia,
            $"VideoSplit TestCase4: Split check completed, widgetUuid={widget.Uuid}, " +
            $"reqResolution={checkReq.Width}x{checkReq.Height}, " +
            $"resResolution={checkRes.Width}x{checkRes.Height}, " +
            $"resolutionChanged={resolutionChanged}, nCheckSplitVideoMediaInfo called successfully");

        return new SplitCheckResult(OverspecManager.OverSpecCode.Success, mediaPath, checkReq, checkRes);
    }

    /// <summary>
    /// Wraps TryCalcSplitVideoSegments and turns both a failed call and an empty list into
    /// Error_TransCodeFailed with an empty segment list, so callers never receive null Segments. A
    /// Success result always carries at least one segment.
    /// </summary>
    private static CalcSegmentsResult TryCalcSegments(MediaInfo checkRes, Guid widgetUuid)
    {
        NLogHelper.LogDebug(
            LogModuleType.OverspecMedia,
            $"VideoSplit TestCase4: Starting segment calculation (nCalcSplitVideoInfoExp), widgetUuid={widgetUuid}, " +
            $"mediaInfo=MediaPath={checkRes.MediaPath}, Width={checkRes.Width}, Height={checkRes.Height}");

        if (!TryCalcSplitVideoSegments(checkRes, out var segments))
        {
            NLogHelper.LogError(
                LogModuleType.OverspecMedia,
                $"VideoSplit TestCase4: nCalcSplitVideoInfoExp failed, widgetUuid={widgetUuid}, " +
                $"mediaPath={checkRes.MediaPath}");
            return new CalcSegmentsResult(OverspecManager.OverSpecCode.Error_TransCodeFailed, []);
        }

        if (segments == null || segments.Count == 0)
        {
            NLogHelper.LogError(
                LogModuleType.OverspecMedia,
                $"VideoSplit TestCase4: nCalcSplitVideoInfoExp returned empty segments, widgetUuid={widgetUuid}, " +
                $"mediaPath={checkRes.MediaPath}");
            return new CalcSegmentsResult(OverspecManager.OverSpecCode.Error_TransCodeFailed, []);
        }

        NLogHelper.LogDebug(
            LogModuleType.OverspecMedia,
            $"VideoSplit TestCase4: Segment calculation completed, widgetUuid={widgetUuid}, " +
            $"segmentCount={segments.Count}, mediaPath={checkRes.MediaPath}, " +
            $"nCalcSplitVideoInfoExp called successfully");

        // 记录第一个切图片段的信息
        var firstSegment = segments[0];
        NLogHelper.LogDebug(
            LogModuleType.OverspecMedia,
            $"VideoSplit TestCase4: First segment info, index={firstSegment.Index}, " +
            $"x={firstSegment.X}, y={firstSegment.Y}, width={firstSegment.Width}, " +
            $"height={firstSegment.Height}, name={firstSegment.Name}");

        return new CalcSegmentsResult(OverspecManager.OverSpecCode.Success, segments);
    }

    /// <summary>
    /// needTranscode uses the same test the caller logs: a non-empty TemporiginalDataSource or a
    /// non-null specMediaTranscodingReJson. Index and Total are copied into the record, but the
    /// caller reads only ProgressBase and ProgressRange.
    /// </summary>
    private static SplitProgressRange CalculateSplitProgressRange(WidgetData widget, int index, int total)
    {
        // 根据是否需要普通转码决定进度范围：
        // - 需要普通转码时：50-100%（普通转码占0-50%）
        // - 不需要普通转码时：0-100%（拆分操作占0-100%）
        var needTranscode = !string.IsNullOrEmpty(widget.TemporiginalDataSource) || widget.specMediaTranscodingReJson != null;
        var progressBase = needTranscode ? 50.0 : 0;
        var progressRange = needTranscode ? 50.0 : 100.0;
        return new SplitProgressRange(ProgressBase: progressBase, ProgressRange: progressRange, Index: index, Total: total);
    }

    /// <summary>
    /// Skips the CBB split when every named segment file is already in the final folder, but still
    /// reports progress as the end of this video's slice. Example: with needTranscode true (base
    /// 50, range 50), total 4 and index 1, the report is 50 + 2 × 50 / 4 = 75.
    /// </summary>
    private static OverspecManager.OverSpecCode ExecuteOrSkipSplit(SplitExecutionContext ctx)
    {
        var existenceResult = CheckSegmentsExistence(ctx.Segments, ctx.Widget.Uuid);
        if (existenceResult.AllExist)
        {
            NLogHelper.LogDebug(
                LogModuleType.OverspecMedia,
                $"VideoSplit TestCase5: All segments already exist ({existenceResult.ExistingCount}/{ctx.Segments.Count}), " +
                $"skip splitting, widgetUuid={ctx.Widget.Uuid}");
            var progress = ctx.ProgressBase + (ctx.Index + 1) * ctx.ProgressRange / ctx.Total;
            ctx.ProgressCallback?.Invoke(
                PublishMediaProgress.Transcoding(progress));
            return OverspecManager.OverSpecCode.Success;
        }

        return ExecuteSplitAndMoveSegments(ctx);
    }

    /// <summary>
    /// Checks each segment's final path from GetVideoSplitPath(name, false). Segments with a blank
    /// Name are not checked and do not clear allExist, so a list whose names are all blank counts
    /// as all present. Only the first five existing and the first five missing names are kept for
    /// logging, while the counts cover every segment.
    /// </summary>
    private static SegmentExistenceCheckResult CheckSegmentsExistence(List<VideoSegment> segments, Guid widgetUuid)
    {
        NLogHelper.LogDebug(
            LogModuleType.OverspecMedia,
            $"VideoSplit TestCase5: Starting CheckSegmentsExistence, widgetUuid={widgetUuid}, segmentCount={segments.Count}");

        var allExist = true;
        var existingCount = 0;
        var missingSegments = new List<string>();
        var existingSegments = new List<string>();

        foreach (var segment in segments)
        {
            if (!string.IsNullOrWhiteSpace(segment.Name))
            {
                var finalPath = CommonFolderHelper.GetVideoSplitPath(segment.Name, false);
                if (File.Exists(finalPath))
                {
                    existingCount++;
                    if (existingSegments.Count < 5)
                    {
                        existingSegments.Add(segment.Name);
                    }
                }
                else
                {
                    allExist = false;
                    if (missingSegments.Count < 5)
                    {
                        missingSegments.Add(segment.Name);
                    }
                }
            }
        }

        NLogHelper.LogDebug(
            LogModuleType.OverspecMedia,
            $"VideoSplit TestCase5: Segment existence check completed, widgetUuid={widgetUuid}, " +
            $"total={segments.Count}, existing={existingCount}, missing={segments.Count - existingCount}, " +
            $"allExist={allExist}");

        if (existingSegments.Count > 0)
        {
            NLogHelper.LogDebug(
                LogModuleType.OverspecMedia,
                $"VideoSplit TestCase5: Existing segments (first {existingSegments.Count}): {string.Join(", ", existingSegments)}, widgetUuid={widgetUuid}");
        }

        if (missingSegments.Count > 0)
        {
            NLogHelper.LogDebug(
                LogModuleType.OverspecMedia,
                $"VideoSplit TestCase5: Missing segments (first {missingSegments.Count}): {string.Join(", ", missingSegments)}, widgetUuid={widgetUuid}");
        }

        return new SegmentExistenceCheckResult(allExist, existingCount);
    }

    /// <summary>
    /// Produces the segments into the temporary split folder and then moves them to the final
    /// folder. A false result from ExecuteSplitByInfo becomes Error_TransCodeCancel when the token
    /// is cancelled and Error_TransCodeFailed otherwise. Move failures are only logged, and the
    /// method still returns Success.
    /// </summary>
    private static OverspecManager.OverSpecCode ExecuteSplitAndMoveSegments(SplitExecutionContext ctx)
    {
        NLogHelper.LogInfo(
            LogModuleType.OverspecMedia,
            $"VideoSplit: Segments not all exist, will execute split, widgetUuid={ctx.Widget.Uuid}, " +
            $"segmentCount={ctx.Segments.Count}, inputPath={ctx.Widget.OriginalDataSource}");

        // Files land here first and reach the final folder only through MoveSegmentsToFinal below,
        // and the final folder is what CheckSegmentsExistence looks at on a later run.
        var outputDir = GetVideoSplitOutputDir();
        NLogHelper.LogDebug(
            LogModuleType.OverspecMedia,
            $"VideoSplit: Output directory resolved, widgetUuid={ctx.Widget.Uuid}, outputDir={outputDir}");

        var splitInfoJson = BuildSplitInfoJson(ctx.Segments);
        NLogHelper.LogInfo(
            LogModuleType.OverspecMedia,
            $"VideoSplit: Starting split execution, widgetUuid={ctx.Widget.Uuid}, " +
            $"inputPath={ctx.Widget.OriginalDataSource}, outputDir={outputDir}, " +
            $"segmentCount={ctx.Segments.Count}, index={ctx.Index + 1}/{ctx.Total}");

        // OriginalDataSource is non-null here because TryPrepareSplitInputs returns NeedSplit
        // false when it is null, and only videos with NeedSplit true reach this call.
        var ok = ExecuteSplitByInfo(new SplitExecuteContext(
            ctx.Widget.OriginalDataSource!,
            outputDir,
            splitInfoJson,
            ctx.CancelToken,
            ctx.ProgressCallback,
            ctx.Index,
            ctx.Total,
            ctx.ProgressBase,
            ctx.ProgressRange));
        if (!ok)
        {
            // 如果是被取消的，返回特定的错误码；否则返回失败
            if (ctx.CancelToken.IsCancellationRequested)
            {
                NLogHelper.LogDebug(
                    LogModuleType.OverspecMedia,
                    $"VideoSplit TestCase7: Split cancelled during nSplitVideoByInfoExp wait, returning Error_TransCodeCancel, widgetUuid={ctx.Widget.Uuid}");
                // A second, user-facing message goes to the Info2 module in addition to the
                // OverspecMedia debug line.
                NLogHelper.LogInfo(LogModuleType.Info2, "超规格视频拆分操作已被取消");
                return OverspecManager.OverSpecCode.Error_TransCodeCancel;
            }

            NLogHelper.LogError(
                LogModuleType.OverspecMedia,
                $"VideoSplit: nSplitVideoByInfoExp failed, widgetUuid={ctx.Widget.Uuid}, " +
                $"inputPath={ctx.Widget.OriginalDataSource}");
            return OverspecManager.OverSpecCode.Error_TransCodeFailed;
        }

        NLogHelper.LogInfo(
            LogModuleType.OverspecMedia,
            $"VideoSplit: nSplitVideoByInfoExp completed successfully, widgetUuid={ctx.Widget.Uuid}, " +
            $"inputPath={ctx.Widget.OriginalDataSource}, segmentCount={ctx.Segments.Count}");

        NLogHelper.LogInfo(
            LogModuleType.OverspecMedia,
            $"VideoSplit TestCase4: Starting MoveSegmentsToFinal, widgetUuid={ctx.Widget.Uuid}, segmentCount={ctx.Segments.Count}");
        MoveSegmentsToFinal(ctx.Segments, ctx.Widget.Uuid);
        NLogHelper.LogInfo(
            LogModuleType.OverspecMedia,
            $"VideoSplit TestCase4: MoveSegmentsToFinal completed, widgetUuid={ctx.Widget.Uuid}");

        return OverspecManager.OverSpecCode.Success;
    }

    /// <summary>
    /// Renames each named segment from its temp path to its final path, both taken from
    /// GetVideoSplitPath with the temp flag set to true and to false. Missing temp files and failed
    /// renames are counted and logged per segment, but they neither stop the loop nor change the
    /// caller's result.
    /// </summary>
    private static void MoveSegmentsToFinal(List<VideoSegment> segments, Guid widgetUuid)
    {
        NLogHelper.LogDebug(
            LogModuleType.OverspecMedia,
            $"VideoSplit TestCase4: Starting move segments to final, widgetUuid={widgetUuid}, segmentCount={segments.Count}");

        var movedCount = 0;
        var failedCount = 0;
        var notFoundCount = 0;

        foreach (var segment in segments)
        {
            if (!string.IsNullOrWhiteSpace(segment.Name))
            {
                var tempPath = CommonFolderHelper.GetVideoSplitPath(segment.Name, true);
                var finalPath = CommonFolderHelper.GetVideoSplitPath(segment.Name, false);
                if (File.Exists(tempPath))
                {
                    if (FileHelper.RenameFile(tempPath, finalPath))
                    {
                        movedCount++;
                        NLogHelper.LogDebug(
                            LogModuleType.OverspecMedia,
                            $"VideoSplit TestCase4: Moved segment, widgetUuid={widgetUuid}, " +
                            $"segment={segment.Name}, tempPath={tempPath}, finalPath={finalPath}");
                    }
                    else
                    {
                        failedCount++;
                        NLogHelper.LogWarn(
                            LogModuleType.OverspecMedia,
                            $"VideoSplit TestCase4: Failed to move segment, widgetUuid={widgetUuid}, " +
                            $"segment={segment.Name}, tempPath={tempPath}, finalPath={finalPath}");
                    }
                }
                else
                {
                    notFoundCount++;
                    NLogHelper.LogWarn(
                        LogModuleType.OverspecMedia,
                        $"VideoSplit TestCase4: Temp segment file not found, widgetUuid={widgetUuid}, " +
                        $"segment={segment.Name}, tempPath={tempPath}");
                }
            }
        }

        NLogHelper.LogDebug(
            LogModuleType.OverspecMedia,
            $"VideoSplit TestCase4: Move segments completed, widgetUuid={widgetUuid}, " +
            $"total={segments.Count}, moved={movedCount}, failed={failedCount}, notFound={notFoundCount}");
    }

    /// <summary>
    /// Sets MediaPath on a copy made by iJsonConvert.CopyObject. If that returns null, the source
    /// object itself is used and its MediaPath is overwritten.
    /// </summary>
    private static MediaInfo CopyWithMediaPath(MediaInfo src, string mediaPath)
    {
        var m = iJsonConvert.CopyObject<MediaInfo>(src) ?? src;
        m.MediaPath = mediaPath;
        return m;
    }

    /// <summary>
    /// True only when width, height, codec, postfix, frame rate and byte rate all match as
    /// case-insensitive strings. Two null values count as equal; a null and a value do not.
    /// </summary>
    private static bool IsSameResolution(MediaInfo a, MediaInfo b)
    {
        return string.Equals(a.Width, b.Width, StringComparison.OrdinalIgnoreCase) &&
               string.Equals(a.Height, b.Height, StringComparison.OrdinalIgnoreCase) &&
               string.Equals(a.Codec, b.Codec, StringComparison.OrdinalIgnoreCase) &&
               string.Equals(a.Postfix, b.Postfix, StringComparison.OrdinalIgnoreCase) &&
               string.Equals(a.FramesPerSecond, b.FramesPerSecond, StringComparison.OrdinalIgnoreCase) &&
               string.Equals(a.ByteRate, b.ByteRate, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// 获取 CBB 所需的 media 路径：优先 widget.DataSource，否则用 inputPath 的 MD5+postfix，
    /// 保证 mediaPath 以 postfix 结尾、inputPath 保持原始文件路径（拆分操作需要原始文件）
    /// </summary>
    private static string ResolveMediaPathForCbb(WidgetData widget, string inputPath, string postfix)
    {
        if (!string.IsNullOrEmpty(widget.DataSource))
        {
            return widget.DataSource;
        }

        // Falls back to the file's MD5 plus the postfix, for example "<md5>.mp4" for postfix
        // "mp4". When no MD5 comes back it uses "unknown." plus the postfix.
        var md5 = FileManager.GetMD5WithFilePath(inputPath, false);
        if (!string.IsNullOrEmpty(md5))
        {
            return md5 + "." + postfix;
        }

        return "unknown." + postfix;
    }

    /// <summary>
    /// 通过文件路径调用 CBB 接口获取媒体信息（参考拆图检查流程）
    /// </summary>
    private static bool TryGetMediaInfoByFilePath(string filePath, out MediaInfo? mediaInfo)
    {
        NLogHelper.LogDebug(
            LogModuleType.OverspecMedia,
            $"VideoSplit CBB nGetSpecMediaInfoParseExp: Calling, filePath={filePath}");

        // The callback reports through captured locals. parseFlag becomes 1 after a successful
        // parse, and 2 on a non-zero code, an empty response, a null mediaInfo or a
        // deserialisation exception. After the wait, mediaInfo is taken from parsedMediaInfo only
        // when the flag is 1.
        MediaInfo? parsedMediaInfo = null;
        var cbbCode = -1;
        string? cbbResponse = null;
        var parseFlag = 0;

        CbbOfSpecMedia.Instance.nGetSpecMediaInfoParseExp(
            filePath,
            (code, res) =>
            {
                cbbCode = code;
                // The response pointer is read as UTF-8 inside the callback, and only the
                // resulting managed string is kept for the checks below.
                cbbResponse = Marshal.PtrToStringUTF8(res);

                NLogHelper.LogDebug(
                    LogModuleType.OverspecMedia,
                    $"VideoSplit CBB nGetSpecMediaInfoParseExp: Callback received, code={code}, " +
                    $"responseLength={cbbResponse?.Length ?? 0}, filePath={filePath}");

                if (code != 0)
                {
                    NLogHelper.LogError(
                        LogModuleType.OverspecMedia,
                        $"VideoSplit CBB nGetSpecMediaInfoParseExp: Failed with code={code}, filePath={filePath}");
                    parseFlag = 2;
                    return;
                }

                if (string.IsNullOrWhiteSpace(cbbResponse))
                {
                    NLogHelper.LogError(
                        LogModuleType.OverspecMedia,
                        $"VideoSplit CBB nGetSpecMediaInfoParseExp: Empty response, filePath={filePath}");
                    parseFlag = 2;
                    return;
                }

                try
                {
                    // Deserialisation runs inside the callback, so any exception is caught there
                    // and turned into flag 2. The log quotes at most the first 200 characters of
                    // the response.
                    var mediaInfoJson = iJsonConvert.DeserializeObject<MediaInfoJson>(cbbResponse);
                    parsedMediaInfo = mediaInfoJson?.mediaInfo;
                    if (parsedMediaInfo != null)
                    {
                        NLogHelper.LogDebug(
                            LogModuleType.OverspecMedia,
                            $"VideoSplit CBB nGetSpecMediaInfoParseExp: Success, filePath={filePath}, " +
                            $"mediaInfo=Width={parsedMediaInfo.Width}, Height={parsedMediaInfo.Height}, " +
                            $"Codec={parsedMediaInfo.Codec}, Postfix={parsedMediaInfo.Postfix}, " +
                            $"FPS={parsedMediaInfo.FramesPerSecond}, ByteRate={parsedMediaInfo.ByteRate}");
                        parseFlag = 1;
                    }
                    else
                    {
                        NLogHelper.LogWarn(
                            LogModuleType.OverspecMedia,
                            $"VideoSplit CBB nGetSpecMediaInfoParseExp: Parsed mediaInfo is null, " +
                            $"response={cbbResponse.Substring(0, Math.Min(200, cbbResponse.Length))}, filePath={filePath}");
                        parseFlag = 2;
                    }
                }
                catch (Exception ex)
                {
                    NLogHelper.LogError(
                        LogModuleType.OverspecMedia,
                        $"VideoSplit CBB nGetSpecMediaInfoParseExp: Deserialize failed, " +
                        $"response={cbbResponse.Substring(0, Math.Min(200, cbbResponse.Length))}, " +
                        $"filePath={filePath}", ex);
                    parseFlag = 2;
                }
            });

        // Success needs both a completed wait and flag 1. A callback that set 2 fails the second
        // test whatever the wait reports, and mediaInfo is then null.
        var completed = WaitForFlag.WaitForSomeFlag(1, ref parseFlag, 1000, 60);
        if (!completed || parseFlag != 1)
        {
            NLogHelper.LogError(
                LogModuleType.OverspecMedia,
                $"VideoSplit CBB nGetSpecMediaInfoParseExp: Failed to get mediaInfo, " +
                $"code={cbbCode}, filePath={filePath}, completed={completed}, flag={parseFlag}");
            mediaInfo = null;
            return false;
        }

        mediaInfo = parsedMediaInfo;
        return true;
    }

    /// <summary>
    /// Wraps the request MediaInfo in MediaInfoJson and returns the mediaInfo that CBB sends back,
    /// using the same flag protocol as TryGetMediaInfoByFilePath. The full request and response
    /// JSON are logged at debug level, and the success line marks resolutionChanged when width or
    /// height differ.
    /// </summary>
    private static bool TryCheckSplitVideoMediaInfo(MediaInfo reqMediaInfo, out MediaInfo? resMediaInfo)
    {
        var req = new MediaInfoJson { mediaInfo = reqMediaInfo };
        var reqJson = iJsonConvert.SerializeObject(req);

        NLogHelper.LogInfo(
            LogModuleType.OverspecMedia,
            $"VideoSplit CBB nCheckSplitVideoMediaInfo: Calling, " +
            $"reqMediaInfo=MediaPath={reqMediaInfo.MediaPath}, Width={reqMediaInfo.Width}, Height={reqMediaInfo.Height}, " +
            $"Codec={reqMediaInfo.Codec}, Postfix={reqMediaInfo.Postfix}, FPS={reqMediaInfo.FramesPerSecond}, " +
            $"ByteRate={reqMediaInfo.ByteRate}, reqJsonLength={reqJson.Length}");

        NLogHelper.LogDebug(
            LogModuleType.OverspecMedia,
            $"VideoSplit CBB nCheckSplitVideoMediaInfo: Request JSON={reqJson}");

        MediaInfo? parsedMediaInfo = null;
        var cbbCode = -1;
        string? cbbResponse = null;
        var checkFlag = 0;

        CbbOfSpecMedia.Instance.nCheckSplitVideoMediaInfo(
            reqJson,
            (code, res) =>
            {
                cbbCode = code;
                cbbResponse = Marshal.PtrToStringUTF8(res);

                NLogHelper.LogDebug(
                    LogModuleType.OverspecMedia,
                    $"VideoSplit CBB nCheckSplitVideoMediaInfo: Callback received, code={code}, " +
                    $"responseLength={cbbResponse?.Length ?? 0}");

                if (code != 0)
                {
                    NLogHelper.LogError(
                        LogModuleType.OverspecMedia,
                        $"VideoSplit CBB nCheckSplitVideoMediaInfo: Failed with code={code}, " +
                        $"reqMediaPath={reqMediaInfo.MediaPath}");
                    checkFlag = 2;
                    return;
                }

                if (string.IsNullOrWhiteSpace(cbbResponse))
                {
                    NLogHelper.LogError(
                        LogModuleType.OverspecMedia,
                        $"VideoSplit CBB nCheckSplitVideoMediaInfo: Empty response, reqMediaPath={reqMediaInfo.MediaPath}");
                    checkFlag = 2;
                    return;
                }

                try
                {
                    NLogHelper.LogDebug(
                        LogModuleType.OverspecMedia,
                        $"VideoSplit CBB nCheckSplitVideoMediaInfo: Response JSON={cbbResponse}");

                    var mediaInfoJson = iJsonConvert.DeserializeObject<MediaInfoJson>(cbbResponse);
                    parsedMediaInfo = mediaInfoJson?.mediaInfo;
                    if (parsedMediaInfo != null)
                    {
                        NLogHelper.LogInfo(
                            LogModuleType.OverspecMedia,
                            $"VideoSplit CBB nCheckSplitVideoMediaInfo: Success, " +
                            $"reqMediaPath={reqMediaInfo.MediaPath}, " +
                            $"reqResolution={reqMediaInfo.Width}x{reqMediaInfo.Height}, " +
                            $"resResolution={parsedMediaInfo.Width}x{parsedMediaInfo.Height}, " +
                            $"resCodec={parsedMediaInfo.Codec}, resPostfix={parsedMediaInfo.Postfix}, " +
                            $"resFPS={parsedMediaInfo.FramesPerSecond}, resByteRate={parsedMediaInfo.ByteRate}, " +
                            $"resolutionChanged={!string.Equals(reqMediaInfo.Width, parsedMediaInfo.Width, StringComparison.OrdinalIgnoreCase) || !string.Equals(reqMediaInfo.Height, parsedMediaInfo.Height, StringComparison.OrdinalIgnoreCase)}");

                        checkFlag = 1;
                    }
                    else
                    {
                        NLogHelper.LogWarn(
                            LogModuleType.OverspecMedia,
                            $"VideoSplit CBB nCheckSplitVideoMediaInfo: Parsed mediaInfo is null, " +
                            $"response={cbbResponse.Substring(0, Math.Min(200, cbbResponse.Length))}, " +
                            $"reqMediaPath={reqMediaInfo.MediaPath}");
                        checkFlag = 2;
                    }
                }
                catch (Exception ex)
                {
                    NLogHelper.LogError(
                        LogModuleType.OverspecMedia,
                        $"VideoSplit CBB nCheckSplitVideoMediaInfo: Deserialize failed, " +
                        $"response={cbbResponse.Substring(0, Math.Min(200, cbbResponse.Length))}, " +
                        $"reqMediaPath={reqMediaInfo.MediaPath}", ex);
                    checkFlag = 2;
                }
            });

        // CheckFlag: 0 for unprocessed, 1 for callback received and successfully processed, 2 for not processed
        var completed = WaitForFlag.WaitForSomeFlag(1, ref checkFlag, 1000, 60);
        if (!completed || checkFlag != 1)
        {
            NLogHelper.LogError(
                LogModuleType.OverspecMedia,
                $"VideoSplit CBB nCheckSplitVideoMediaInfo: Failed to get response mediaInfo, " +
                $"code={cbbCode}, reqMediaPath={reqMediaInfo.MediaPath}, completed={completed}, flag={checkFlag}");
            resMediaInfo = null;
            return false;
        }

        resMediaInfo = parsedMediaInfo;
        return true;
    }

    // 解析分切段响应数据
    private static List<VideoSegment>? ParseSegmentsResponse(string cbbResponse, string mediaPath)
    {
        NLogHelper.LogDebug(
            LogModuleType.OverspecMedia,
            $"VideoSplit CBB nCalcSplitVideoInfoExp: Response JSON={cbbResponse}");

        // Deserialises into SplitSegmentsResponse and takes its segments list. A null deserialised
        // object gives null, and the caller treats both null and an empty list as failure.
        // Exceptions propagate to the catch block in the callback.
        var segments = iJsonConvert.DeserializeObject<SplitSegmentsResponse>(cbbResponse)?.segments;
        if (segments != null && segments.Count > 0)
        {
            NLogHelper.LogInfo(
                LogModuleType.OverspecMedia,
                $"VideoSplit CBB nCalcSplitVideoInfoExp: Success, mediaPath={mediaPath}, " +
                $"segmentCount={segments.Count}");

            // 记录前几个分切段的详细信息用于调试
            for (var i = 0; i < segments.Count && i < 10; i++)
            {
                var seg = segments[i];
                NLogHelper.LogDebug(
                    LogModuleType.OverspecMedia,
                    $"VideoSplit CBB nCalcSplitVideoInfoExp: Segment[{i}], " +
                    $"Name={seg.Name}, Index={seg.Index}, " +
                    $"X={seg.X}, Y={seg.Y}, Width={seg.Width}, Height={seg.Height}");
            }

            if (segments.Count > 10)
            {
                NLogHelper.LogDebug(
                    LogModuleType.OverspecMedia,
                    $"VideoSplit CBB nCalcSplitVideoInfoExp: ... and {segments.Count - 10} more segments");
            }
        }
        else
        {
            NLogHelper.LogWarn(
                LogModuleType.OverspecMedia,
                $"VideoSplit CBB nCalcSplitVideoInfoExp: Parsed segments is null or empty, " +
                $"response={cbbResponse.Substring(0, Math.Min(200, cbbResponse.Length))}, " +
                $"mediaPath={mediaPath}");
        }

        return segments;
    }

    /// <summary>
    /// Asks CBB for the segment layout of the given media, using the same flag protocol. Flag 1 is
    /// set only when ParseSegmentsResponse returns a non-empty list, so a true result always
    /// carries at least one segment.
    /// </summary>
    private static bool TryCalcSplitVideoSegments(MediaInfo mediaInfo, out List<VideoSegment>? segments)
    {
        var req = new MediaInfoJson { mediaInfo = mediaInfo };
        var reqJson = iJsonConvert.SerializeObject(req);

        NLogHelper.LogInfo(
            LogModuleType.OverspecMedia,
            $"VideoSplit CBB nCalcSplitVideoInfoExp: Calling, " +
            $"mediaInfo=MediaPath={mediaInfo.MediaPath}, Width={mediaInfo.Width}, Height={mediaInfo.Height}, " +
            $"Codec={mediaInfo.Codec}, Postfix={mediaInfo.Postfix}, reqJsonLength={reqJson.Length}");

        NLogHelper.LogDebug(
            LogModuleType.OverspecMedia,
            $"VideoSplit CBB nCalcSplitVideoInfoExp: Request JSON={reqJson}");

        List<VideoSegment>? parsedSegments = null;
        var cbbCode = -1;
        string? cbbResponse = null;
        var calcFlag = 0;

        CbbOfSpecMedia.Instance.nCalcSplitVideoInfoExp(
            reqJson,
            (code, res) =>
            {
                cbbCode = code;
                cbbResponse = Marshal.PtrToStringUTF8(res);

                NLogHelper.LogDebug(
                    LogModuleType.OverspecMedia,
                    $"VideoSplit CBB nCalcSplitVideoInfoExp: Callback received, code={code}, " +
                    $"responseLength={cbbResponse?.Length ?? 0}");

                if (code != 0)
                {
                    NLogHelper.LogError(
                        LogModuleType.OverspecMedia,
                        $"VideoSplit CBB nCalcSplitVideoInfoExp: Failed with code={code}, " +
                        $"mediaPath={mediaInfo.MediaPath}");
                    calcFlag = 2;
                    return;
                }

                if (string.IsNullOrWhiteSpace(cbbResponse))
                {
                    NLogHelper.LogError(
                        LogModuleType.OverspecMedia,
                        $"VideoSplit CBB nCalcSplitVideoInfoExp: Empty response, mediaPath={mediaInfo.MediaPath}");
                    calcFlag = 2;
                    return;
                }

                try
                {
                    parsedSegments = ParseSegmentsResponse(cbbResponse, mediaInfo.MediaPath);
                    if (parsedSegments != null && parsedSegments.Count > 0)
                    {
                        calcFlag = 1;
                    }
                    else
                    {
                        calcFlag = 2;
                    }
                }
                catch (Exception ex)
                {
                    NLogHelper.LogError(
                        LogModuleType.OverspecMedia,
                        $"VideoSplit CBB nCalcSplitVideoInfoExp: Deserialize failed, " +
                        $"response={cbbResponse.Substring(0, Math.Min(200, cbbResponse.Length))}, " +
                        $"mediaPath={mediaInfo.MediaPath}", ex);
                    calcFlag = 2;
                }
            });

        // CalcFlag: 0 for unprocessed, 1 for callback received and successfully processed, 2 for not processed
        var completed = WaitForFlag.WaitForSomeFlag(1, ref calcFlag, 1000, 60);
        if (!completed || calcFlag != 1)
        {
            NLogHelper.LogError(
                LogModuleType.OverspecMedia,
                $"VideoSplit CBB nCalcSplitVideoInfoExp: Failed to get segments, " +
                $"code={cbbCode}, mediaPath={mediaInfo.MediaPath}, " +
                $"completed={completed}, flag={calcFlag}, segmentCount={parsedSegments?.Count ?? 0}");
            segments = null;
            return false;
        }

        segments = parsedSegments;
        return true;
    }

    /// <summary>
    /// 构建拆图信息 JSON：将切图后的图片段信息序列化为 JSON 字符串，供 CBB 拆图接口使用
    /// </summary>
    /// <param name="segments">切图片段数据，包含每个片段的索引、坐标、尺寸、名称等信息</param>
    /// <returns>包含 segments 数组的 JSON 字符串，格式为 {"segments": [{"index":0,"x":0,"y":0,"width":1280,"height":1080,"name":"..."}, ...]}</returns>
    private static string BuildSplitInfoJson(List<VideoSegment> segments)
    {
        var req = new SplitInfoRequest { segments = segments };
        return iJsonConvert.SerializeObject(req);
    }

    /// <summary>
    /// 执行拆图：调用媒体转码 CBB 的拆图接口，传入输入路径、输出路径和拆图信息，返回操作是否成功
    /// </summary>
    private static bool ExecuteSplitByInfo(SplitExecuteContext ctx)
    {
        // splitFlag and splitCode are shared with the callback through ref parameters of
        // HandleSplitCallback. splitFlag becomes 1 when CBB reports progress 100 and 2 on an error
        // code, and splitCode keeps the code from the latest callback.
        var splitFlag = 0;
        var splitCode = 0;
        // Track last reported progress to avoid duplicate reports
        double lastReportedProgress = -1;
        // Use Stopwatch for monotonic time measurement (not affected by system time changes)
        var elapsed = Stopwatch.StartNew();

        CbbOfSpecMedia.Instance.nSplitVideoByInfoExp(
            ctx.InputPath,
            ctx.OutputDir,
            ctx.SplitInfoJson,
            (int code, IntPtr res) =>
            {
                // 处理回调结果
                HandleSplitCallback(code, res, ctx, ref splitFlag, ref splitCode, ref lastReportedProgress);
            });

        // 等待拆图完成，使用较长的超时时间（1小时），因为视频拆分可能很慢
        var completed = WaitForFlag.WaitForSomeFlag(1, ref splitFlag, 1000, 3600);
        elapsed.Stop();
        // A timeout or a non-zero code is logged here with the elapsed time.
        // EvaluateSplitCompletion then decides the result, and cancellation takes priority over
        // both.
        if (!completed || splitCode != 0)
        {
            NLogHelper.LogWarn(
                LogModuleType.OverspecMedia,
                $"VideoSplit CBB nSplitVideoByInfoExp: Split failed or timeout, " +
                $"index={ctx.Index + 1}/{ctx.Total}, elapsed={elapsed.Elapsed.TotalSeconds:F2}s, " +
                $"completed={completed}, code={splitCode}");
        }

        // 检查是否因为取消而失败
        return EvaluateSplitCompletion(ctx.CancelToken, completed, splitCode, splitFlag, ctx.Index, ctx.Total);
    }

    /// <summary>
    /// Handles each split callback. A non-zero code marks failure. A null pointer, blank text or
    /// unparsable progress JSON leaves splitFlag unchanged and waits for the next callback. Every
    /// exit path ends with CancelSplitIfRequested, so a cancellation is forwarded to CBB on the
    /// next callback that arrives, and again on later ones while the token stays cancelled.
    /// </summary>
    private static void HandleSplitCallback(
        int code,
        IntPtr res,
        SplitExecuteContext ctx,
        ref int splitFlag,
        ref int splitCode,
        ref double lastReportedProgress)
    {
        splitCode = code;
        if (code != 0)
        {
            NLogHelper.LogError(
                LogModuleType.OverspecMedia,
                $"VideoSplit: nSplitVideoByInfoExp callback returned error code={splitCode}, index={ctx.Index + 1}/{ctx.Total}");
            splitFlag = 2; // 失败
            CancelSplitIfRequested(ctx.CancelToken, ctx.Index, ctx.Total);
            return;
        }

        if (res == IntPtr.Zero)
        {
            CancelSplitIfRequested(ctx.CancelToken, ctx.Index, ctx.Total);
            return;
        }

        var progressStr = Marshal.PtrToStringUTF8(res);
        if (string.IsNullOrWhiteSpace(progressStr))
        {
            CancelSplitIfRequested(ctx.CancelToken, ctx.Index, ctx.Total);
            return;
        }

        if (!TryParseCbbProgress(progressStr, out var splitProgress))
        {
            CancelSplitIfRequested(ctx.CancelToken, ctx.Index, ctx.Total);
            return;
        }

        ProcessSplitProgress(splitProgress, ctx, ref splitFlag, ref lastReportedProgress);
        CancelSplitIfRequested(ctx.CancelToken, ctx.Index, ctx.Total);
    }

    /// <summary>
    /// Maps this video's 0–100 split progress into its slice of the overall bar. Example: base 50,
    /// range 50, total 4, index 1 and splitProgress 40 give 50 + 1 × 50 / 4 + 0.4 × 12.5 = 67.5.
    /// Without a progress of exactly 100, splitFlag never becomes 1.
    /// </summary>
    private static void ProcessSplitProgress(
        int splitProgress,
        SplitExecuteContext ctx,
        ref int splitFlag,
        ref double lastReportedProgress)
    {
        // 计算当前视频拆分的进度：
        // ProgressBase: 基准进度（50% 如果需要转码，0% 如果不需要）
        // Index * ProgressRange / Total: 前面视频已完成的进度
        // splitProgress / 100.0: 当前视频在本视频拆分中的进度（0-1）
        // (ProgressRange / Total): 本视频拆分占总进度的部分
        var currentVideoProgress = ctx.ProgressBase + ctx.Index * ctx.ProgressRange / ctx.Total +
                                   (splitProgress / 100.0) * (ctx.ProgressRange / ctx.Total);

        // lastReportedProgress changes only when a report is actually sent, so the 1% gap is
        // measured from the last value passed to the callback.
        if (ShouldUpdateProgress(splitProgress, lastReportedProgress, currentVideoProgress))
        {
            ctx.ProgressCallback?.Invoke(PublishMediaProgress.Transcoding(currentVideoProgress));
            lastReportedProgress = currentVideoProgress;
        }

        if (splitProgress == 100)
        {
            NLogHelper.LogInfo(
                LogModuleType.OverspecMedia,
                $"VideoSplit: Split completed, index={ctx.Index + 1}/{ctx.Total}, progress={currentVideoProgress:F2}%");
            splitFlag = 1;
        }
    }

    /// <summary>
    /// Reads only the progress field from the callback JSON. Any deserialisation exception is
    /// swallowed and reported as false, which the caller treats like an empty callback.
    /// </summary>
    private static bool TryParseCbbProgress(string progressStr, out int progress)
    {
        progress = 0;
        if (string.IsNullOrWhiteSpace(progressStr))
        {
            return false;
        }

        try
        {
            var progressJson = iJsonConvert.DeserializeObject<SplitProgressResponse>(progressStr);
            if (progressJson != null)
            {
                progress = progressJson.Progress;
                return true;
            }
        }
        catch (Exception)
        {
        }

        return false;
    }

    /// <summary>
    /// Example: with 60.0 last reported, a current value of 61.5 is reported (a gain of 1.5) but
    /// 60.8 is not. The gain must be strictly more than 1.0, so a step of exactly 1.0 waits for a
    /// later callback.
    /// </summary>
    private static bool ShouldUpdateProgress(int splitProgress, double lastReportedProgress, double currentVideoProgress)
    {
        // Report if:
        // 1. It's the first report
        // 2. It's completion (100%)
        // 3. Progress increased by at least 1%
        if (splitProgress == 100)
        {
            return true;
        }

        if (lastReportedProgress < 0)
        {
            return true; // First report
        }

        return currentVideoProgress > lastReportedProgress &&
               currentVideoProgress - lastReportedProgress > 1.0;
    }

    /// <summary>
    /// Does nothing until the token is cancelled. After that, every call sends
    /// nCancelMediaTranscoding(true) with a callback that ignores its result.
    /// </summary>
    private static void CancelSplitIfRequested(CancellationTokenSource cancelToken, int index, int total)
    {
        if (!cancelToken.IsCancellationRequested)
        {
            return;
        }

        NLogHelper.LogInfo(
            LogModuleType.OverspecMedia,
            $"VideoSplit: Cancellation requested in callback, index={index + 1}/{total}");
        CbbOfSpecMedia.Instance.nCancelMediaTranscoding(true, (_, _) => { });
    }

    /// <summary>
    /// Checks in a fixed order: a cancelled token returns false first, even when the split finished
    /// with code 0. Then comes an incomplete wait, then a non-zero code.
    /// ExecuteSplitAndMoveSegments reads the token again to tell cancellation apart from failure.
    /// </summary>
    private static bool EvaluateSplitCompletion(
        CancellationTokenSource cancelToken,
        bool splitCompleted,
        int splitCode,
        int splitFlag,
        int index,
        int total)
    {
        // 检查是否因为取消而失败
        if (cancelToken.IsCancellationRequested)
        {
            NLogHelper.LogInfo(
                LogModuleType.OverspecMedia,
                $"VideoSplit: Cancellation requested after wait, index={index + 1}/{total}");
            return false;
        }

        if (!splitCompleted)
        {
            NLogHelper.LogError(
                LogModuleType.OverspecMedia,
                $"VideoSplit: Split wait timeout or failed, index={index + 1}/{total}, flag={splitFlag}, code={splitCode}");
            return false;
        }

        if (splitCode != 0)
        {
            NLogHelper.LogError(
                LogModuleType.OverspecMedia,
                $"VideoSplit: Split completed but with error code={splitCode}, index={index + 1}/{total}");
            return false;
        }

        return true;
    }

    /// <summary>
    /// 用 GetVideoSplitPath 解析输出目录，避免手拼路径与实现不一致导致找不到文件
    /// </summary>
    private static string GetVideoSplitOutputDir()
    {
        // 使用占位名让 GetVideoSplitPath 返回 `.../temp/videoSplit/xxx.tmp`，取其父目录即为拆图输出目录
        return Path.GetDirectoryName(CommonFolderHelper.GetVideoSplitPath("placeholder.tmp", true)) ?? string.Empty;
    }

    /// <summary>
    /// Pairs a widget with the window width used for its split decision. That is the widget's own
    /// rounded layout width for page-level widgets, and the container's rounded layout width for
    /// widgets inside a container.
    /// </summary>
    private sealed record SplitCandidate(WidgetData Widget, int WindowWidth);

    /// <summary>
    /// 拆分预处理结果
    /// </summary>
    private sealed record SplitPrepareResult(
        OverspecManager.OverSpecCode Result,
        MediaInfo MediaInfo,
        bool NeedSplit);

    /// <summary>
    /// 拆分检查结果
    /// </summary>
    private sealed record SplitCheckResult(
        OverspecManager.OverSpecCode Result,
        string MediaPath,
        MediaInfo CheckReq,
        MediaInfo CheckRes);

    /// <summary>
    /// 计算分段结果
    /// </summary>
    private sealed record CalcSegmentsResult(
        OverspecManager.OverSpecCode Result,
        List<VideoSegment> Segments);

    /// <summary>
    /// 拆分进度范围
    /// </summary>
    private sealed record SplitProgressRange(
        double ProgressBase,
        double ProgressRange,
        int Index,
        int Total);

    /// <summary>
    /// 拆分执行上下文
    /// </summary>
    private sealed record SplitExecutionContext(
        WidgetData Widget,
        List<VideoSegment> Segments,
        CancellationTokenSource CancelToken,
        PublishPreprocessCallback? ProgressCallback,
        int Index,
        int Total,
        double ProgressBase,
        double ProgressRange);

    /// <summary>
    /// 分段存在性检查结果
    /// </summary>
    private sealed record SegmentExistenceCheckResult(
        bool AllExist,
        int ExistingCount);

    /// <summary>
    /// Deserialisation target for the nCalcSplitVideoInfoExp response; segments starts as an empty
    /// list.
    /// </summary>
    private sealed class SplitSegmentsResponse
    {
        public List<VideoSegment> segments { get; set; } = [];
    }

    /// <summary>
    /// Request wrapper that BuildSplitInfoJson serialises and passes as the split info to
    /// nSplitVideoByInfoExp.
    /// </summary>
    private sealed class SplitInfoRequest
    {
        public List<VideoSegment> segments { get; set; } = [];
    }

    /// <summary>
    /// 拆图执行上下文
    /// </summary>
    private sealed record SplitExecuteContext(
        string InputPath,
        string OutputDir,
        string SplitInfoJson,
        CancellationTokenSource CancelToken,
        PublishPreprocessCallback? ProgressCallback,
        int Index,
        int Total,
        double ProgressBase,
        double ProgressRange);

    /// <summary>
    /// Progress payload of the nSplitVideoByInfoExp callback, mapped by explicit JSON names.
    /// TryParseCbbProgress reads only Progress, and the value 100 is what ends the wait.
    /// </summary>
    private sealed class SplitProgressResponse
    {
        [JsonProperty("progress")]
        public int Progress { get; set; }

        [JsonProperty("segment")]
        public int Segment { get; set; }

        [JsonProperty("total")]
        public int Total { get; set; }

        [JsonProperty("message")]
        public string? Message { get; set; }
    }

    /// <summary>
    /// Public result of BuildVideoSplitPreparationDecision. NonResolutionOverSpecWidgetUuids is
    /// already intersected with the split candidates, and both collections are HashSet instances,
    /// so their order carries no meaning.
    /// </summary>
    public sealed record VideoSplitPreparationDecision(
        int OverSpecProgramCount,
        int NonResolutionOverSpecMediaCount,
        int SplitCandidateCount,
        IReadOnlyCollection<string> NonResolutionOverSpecWidgetUuids,
        IReadOnlyCollection<string> SplitCandidateWidgetUuids);
}
