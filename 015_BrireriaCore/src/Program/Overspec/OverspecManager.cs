/*
 * Prepares playlist videos and pictures for publishing to a device. Video widgets are turned into
 * page and window media descriptions, parsed by the native CbbOfSpecMedia layer. A native ruling
 * call, or a 1920x1080 fallback, then decides whether each program exceeds the device spec.
 * VideoTranscodingProtocolConversion runs the publish order: rotate first, then spec ruling, an
 * optional split decision, a window-count check, transcoding into md5-named cache files, and
 * splitting on split-capable devices. The instance counters, the mediaInfos parse cache and
 * mediaInfosTempCopy carry state between these calls, so GetMediaInfo must run before StageB reads
 * the origin index.
 */
using Brireria.Base.Log;
using Brireria.Base.Overspec;
using Brireria.Base.Uitls;
using Brireria.Base.Utils.Helper;
using brireria.Core.Device.Model.Device;
using Brireria.Core.Program.Convert;
using Brireria.Core.Program.Helper;
using Brireria.Core.Program.Model.Data;
using Brireria.Core.Program.Models.Enums;
using Brireria.Core.Program.Overspec;
using Brireria.Core.Program.Overspec.DAL;
using Brireria.Core.Program.Overspec.VideoSplit;
using Brireria.Core.Program.Publish;
using Brireria.Core.TaskCenter;
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Runtime.InteropServices;
using Config;
using brireria.Core.Device;
using MediaInfo = Brireria.Core.Program.Overspec.DAL.MediaInfo;

namespace Brireria.Core.Program.Overspec
{
    using Helper = Brireria.Base.Utils.Helper;

    /// <summary>
    /// Instances are stateful: mediaId, windowId and WindowPriority keep counting across every
    /// GetMediaInfo call on the same object. Every media accepted there is also appended to
    /// mediaInfosTempCopy, which the split decision and StageB later read as the origin index.
    /// </summary>
    public class OverspecManager
    {
        /// <summary>
        /// 媒体素材转换状态
        /// </summary>

        public enum OverSpecCode
        {
            /// <summary>
            /// Zero is success. SUCCESS and NONE below are aliases of the same value, so comparing
            /// against any of the three matches the same result.
            /// </summary>
            Success = 0,
            /// <summary>
            /// Alias of Success; the enum has three names for the value 0.
            /// </summary>
            SUCCESS = Success,
            NONE = Success,
            /// <summary>
            /// Error_RuleFailed_OverWidget is returned by VideoTranscodingProtocolConversion when a
            /// page's actual window count exceeds its maxWindowCount.
            /// </summary>
            Error_RuleFailed = 1,
            Error_RuleFailed_OverWidget = 2,
            /// <summary>
            /// Error_TransCodeFailed covers native transcode failures, unparsable progress
            /// payloads, transcode exceptions and a StageC split exception. Error_TransCodeCancel
            /// is used for token cancellation and for native code 772.
            /// </summary>
            Error_TransCodeFailed = 3,
            Error_TransCodeCancel = 4,
            // 视频旋转失败（CBB/IO）
            Error_RotateFailed = 5,
        }

        /// <summary>
        /// C++ 转码接口返回码（与 nSpecMediaTranscodingExp / nOverSpecProgramRulingExp 错误码范围一致）
        /// </summary>
        public enum OverSpecInterfaceErrorCode
        {
            /// <summary>
            /// Compared with the integer return of nRotateVideoExp and with callback codes from
            /// nSpecMediaTranscodingExp. Any nonzero code other than the cancel code is treated as
            /// a plain failure.
            /// </summary>
            Success = 0,
            /// <summary>
            /// 用户取消转码任务
            /// </summary>
            Error_TransCodeCancel = 772,
        }

        /// <summary>
        /// 视频转码文件锁缓存
        /// </summary>
        private static readonly ConcurrentDictionary<string, (object Lock, int RefCount)> FileLocks = new();

        /// <summary>
        /// Id stamped onto each accepted MediaInfo by GetMediaInfoForVideo. It is post-incremented,
        /// so the first media of an instance gets 0.
        /// </summary>
        private int mediaId;
        /// <summary>
        /// Assigned only to windows built from widget containers. Windows for page-level video
        /// widgets keep whatever WindowId WindowInfo defaults to.
        /// </summary>
        private int windowId;
        /// <summary>
        /// Counts up alongside windowId and is set on the same container windows.
        /// </summary>
        private int WindowPriority;
        /// <summary>
        /// 按照协议组装对应关系
        /// </summary>
        /// <param name="playListData"></param>
        /// <param name="deviceModel"></param>
        /// <param name="programData"></param>
        public bool GetMediaInfo(PlayListData playListData, brireria.Core.Device.Model.Device.DeviceModel deviceModel, ref ProgramData programData)
        {
            // Becomes true as soon as any VIDEO widget is met, even when its media info cannot be
            // read. The return value means "has video", not "has usable media".
            bool isVideo = false;
            // The playlist Uuid is copied so the ruling result can be matched back to its playlist
            // by programUuid in VideoConvertForCBB.
            programData.programUuid = playListData.Uuid;
            programData.ProgramName = playListData.Name;
            //老的播放列表播边问题因播单订阅设置导致
            programData.programId = 1;
            //播放列表是否是拼接屏
            programData.superScreen = BaseConvertProtocol.IsLongScreenProgram(playListData, deviceModel);
            // Filled with one PageItem per scene that yields at least one window with media.
            List<PageItem> PageItems = new List<PageItem>();
            // The instance-wide mediaInfosTempCopy is passed down, so every media accepted here is
            // also recorded for the later StageB origin index.
            GetMediaInfoForSceneItems(playListData, PageItems, ref isVideo, mediaInfosTempCopy);
            // With no pages found, PageItems and ModelId are left as the ProgramData constructor
            // set them.
            if (PageItems.Count != 0)
            {
                programData.PageItems = PageItems;
                // ModelId is only set together with the pages.
                programData.ModelId = deviceModel.ModelId.ToString();
            }

            // The sync-play flag may trigger a device query; see IsSupportSync.
            programData.synchrPlay = IsSupportSync(deviceModel);
            // This may also query the device. It falls back to "V1.0" when the device does not
            // support or return a version.
            programData.Version = GetPlayVersion(deviceModel);
            programData.Platform = deviceModel.Platform;

            // The caller skips the spec ruling when this is false.
            return isVideo;
        }
        /// <summary>
        /// Each scene becomes a PageItem keyed by the scene Id. Page-level video widgets are
        /// collected first, then widget containers, into one window list for that page.
        /// </summary>
        private void GetMediaInfoForSceneItems(PlayListData playList, List<PageItem> PageItems, ref bool isVideo, List<MediaInfo> mediaInfosTempCopy)
        {
            // The scene collection is copied to a list before iterating.
            var SCItems = playList.SceneItems.ToList();
            foreach (var SCitem in SCItems)
            {
                // A fresh PageItem and PageInfo are made per scene, so pages never share window
                // lists.
                PageItem PageItem = new PageItem();
                PageInfo PageInfo = new PageInfo();
                PageInfo.PageId = SCitem.Id;
                PageItem.PageInfo = PageInfo;
                PageInfo.pageName = SCitem.Page.Name;
                List<WindowInfo> windowInfos = new List<WindowInfo>();

                // Page-level widgets are appended before container windows, so in WindowInfoList
                // the standalone videos come first.
                GetMediaInfoForWidgets(SCitem, windowInfos, ref isVideo, mediaInfosTempCopy);
                GetMediaInfoForWidgetContainers(SCitem, windowInfos, ref isVideo, mediaInfosTempCopy);

                // Scenes whose widgets produced no media are dropped entirely rather than sent as
                // empty pages.
                if (windowInfos.Count != 0)
                {
                    PageInfo.WindowInfoList = windowInfos;
                    PageItem.PageInfo = PageInfo;
                    PageItems.Add(PageItem);
                }
            }
        }

        /// <summary>
        /// Each page-level VIDEO widget gets its own WindowInfo holding at most one media entry. No
        /// WindowId or WindowPriority is assigned on this path.
        /// </summary>
        private void GetMediaInfoForWidgets(SceneData SCitem, List<WindowInfo> windowInfos, ref bool isVideo, List<MediaInfo> mediaInfosTempCopy)
        {
            foreach (var widget in SCitem.Page.Widgets)
            {
                if (widget.Type == WidgetType.VIDEO.ToString())
                {
                    // isVideo is set before the media lookup, so a video whose parse fails still
                    // marks the program as containing video.
                    isVideo = true;
                    WindowInfo windowInfo = new WindowInfo();
                    List<MediaInfo> mediaInfosTemp = new List<MediaInfo>();
                    //获取媒体信息
                    GetMediaInfoForVideo(mediaInfosTemp, widget, mediaInfosTempCopy);
                    // A widget whose media info is missing or has no Height adds no window.
                    if (mediaInfosTemp.Count != 0)
                    {
                        windowInfo.MediaInfos = mediaInfosTemp;
                        windowInfos.Add(windowInfo);
                    }
                }
            }
        }

        /// <summary>
        /// One WindowInfo is built per widget container, collecting the media of every VIDEO widget
        /// inside it. Containers without usable video media produce no window.
        /// </summary>
        private void GetMediaInfoForWidgetContainers(SceneData SCitem, List<WindowInfo> windowInfos, ref bool isVideo, List<MediaInfo> mediaInfosTempCopy)
        {
            // A snapshot of the containers is taken before iterating.
            var WidgetContainers = SCitem.Page.WidgetContainers.ToList();
            foreach (var widgetContainer in WidgetContainers)
            {
                WindowInfo windowInfo = new WindowInfo();
                List<MediaInfo> mediaInfosTemp = new List<MediaInfo>();
                // Only the container's direct Contents.Widgets are inspected.
                var WidgetsContainer = widgetContainer.Contents.Widgets.ToList();
                foreach (var widget in WidgetsContainer)
                {
                    if (widget.Type == WidgetType.VIDEO.ToString())
                    {
                        isVideo = true;
                        GetMediaInfoForVideo(mediaInfosTemp, widget, mediaInfosTempCopy);
                    }
                }
                // The counters move only for containers that yielded media. For example, with two
                // such containers in a first call, they get WindowId 0 and 1, and the next call
                // continues from 2.
                if (mediaInfosTemp.Count != 0)
                {
                    windowInfo.MediaInfos = mediaInfosTemp;
                    // Post-increment: the window takes the current counter value, then the counter
                    // advances.
                    windowInfo.WindowId = windowId++;
                    windowInfo.WindowPriority = WindowPriority++;
                    windowInfos.Add(windowInfo);
                }
            }
        }

        /// <summary>
        /// Looks up the parsed media info for the widget's source path. The mediaInfos cache is
        /// checked first; on a miss, nGetSpecMediaInfoParseExp is called and its JSON result
        /// cached. A copy stamped with the widget's identity is then appended to both lists.
        /// </summary>
        private void GetMediaInfoForVideo(List<MediaInfo> mediaInfosTemp, WidgetData widget, List<MediaInfo> mediaInfosTempCopy)
        {
            // Starts as an empty MediaInfo. If the native parse reports a nonzero code, it stays
            // empty, nothing is cached, and the Height check below drops the widget. A later call
            // for the same path parses again.
            MediaInfo mediaInfo = new MediaInfo();
            // Widgets without a source path contribute nothing.
            if (widget.OriginalDataSource == null)
            {
                return;
            }
            // The cache is keyed by the full source path, so two widgets showing the same file
            // share one parse.
            if (!mediaInfos.ContainsKey(widget.OriginalDataSource))
            {
                // The result is read right after this call returns. Only what the callback has
                // assigned by then is seen below.
                CbbOfSpecMedia.Instance.nGetSpecMediaInfoParseExp(widget.OriginalDataSource, (code, res) =>
                {
                    if (code == 0)
                    {
                        //"{"mediaInfo":{"Width":"1920","p":"1080"}}"
                        string resTemp = Marshal.PtrToStringUTF8(res);
                        // On code 0 with a JSON body that deserializes to null, the empty
                        // MediaInfo is cached. Later lookups for that path are then skipped by the
                        // Height check without reparsing.
                        var mediaInfoJson = Helper.iJsonConvert.DeserializeObject<MediaInfoJson>(resTemp);
                        if (mediaInfoJson != null)
                        {
                            mediaInfo = mediaInfoJson.mediaInfo;
                        }
                        // The entry is cached only for code 0.
                        mediaInfos.Add(widget.OriginalDataSource, mediaInfo);
                    }
                });
            }
            else
            {
                mediaInfos.TryGetValue(widget.OriginalDataSource, out mediaInfo);
            }
            // Height must be non-empty; Width is not checked here.
            if (mediaInfo != null && !string.IsNullOrEmpty(mediaInfo.Height))
            {
                // A copy is made so the per-widget ids below do not overwrite the cached entry
                // shared by other widgets with the same file.
                var modelTemp = Helper.iJsonConvert.CopyObject(mediaInfo) ?? mediaInfo;
                // The widget Uuid string becomes the join key used later by both index builders
                // and by AddVideoFileForWidgets.
                modelTemp.mediaExtend = widget.Uuid.ToString();//当前素材的唯一id
                // Ids come from the instance counter; see mediaId.
                modelTemp.MediaId = mediaId++;
                // MediaPath carries the source path so the ruling engine can identify the file.
                modelTemp.MediaPath = widget.OriginalDataSource;//素材的唯一路径id
                modelTemp.mediaReserve = widget.Name;
                // The same object goes into the window list and the instance-wide list, so both
                // refer to one entry.
                mediaInfosTemp.Add(modelTemp);
                mediaInfosTempCopy.Add(modelTemp);
            }
        }
        /// <summary>
        /// Sends the serialized program to nOverSpecProgramRulingExp and reads back a ProgramData.
        /// On a nonzero code it substitutes DefaultOverSpec. It returns true, and hands the result
        /// out through programTempResult, only when the result has OverSpec set.
        /// </summary>
        public bool IsOverSpec(ProgramData programData, ref ProgramData programTempResult)
        {
            // Stays false on a null result, on an exception inside the callback, or when the
            // result is not over spec.
            bool isOverSpec = false;
            string jsonString = Helper.iJsonConvert.SerializeObject(programData);
            // A placeholder that the callback replaces. If the callback has not assigned it by the
            // time the call returns, this empty ProgramData is judged instead.
            ProgramData programTemp = new ProgramData();
            CbbOfSpecMedia.Instance.nOverSpecProgramRulingExp(jsonString, (code, res) =>
            {
                try
                {
                    if (code == 0)
                    {
                        string resTemp = Marshal.PtrToStringUTF8(res);
                        // Deserialization can yield null, which the check after the call treats as
                        // "not over spec".
                        programTemp = Helper.iJsonConvert.DeserializeObject<ProgramData>(resTemp);
                    }
                    else
                    {
                        NLogHelper.LogError(LogModuleType.Overspec, $"nOverSpecProgramRulingExp Failed code = {code}");
                        // The fallback is a local 1920x1080 clamp. Its OverSpec flag feeds the
                        // same check below.
                        DefaultOverSpec(programData, ref programTemp);
                    }
                }
                catch (Exception ex)
                {
                    // Exceptions in the callback, including int.Parse failures in DefaultOverSpec,
                    // are logged and swallowed. programTemp keeps its last value.
                    NLogHelper.LogError(LogModuleType.Overspec, "IsOverSpec nOverSpecProgramRulingExp Exception " + ex.Message + ":" + ex.StackTrace, ex);
                }
            });
            // A null result is logged and reported as not over spec.
            if (programTemp == null)
            {
                NLogHelper.LogError(LogModuleType.Overspec, "IsOverSpec programTemp == null");
                return isOverSpec;
            }
            if (programTemp.OverSpec)
            {
                isOverSpec = true;
                // programUuid is reassigned from the request so VideoConvertForCBB can match the
                // result to its playlist via x.programUuid == playListData.Uuid.
                programTemp.programUuid = programData.programUuid;
                programTempResult = programTemp;//转码专用processData 无按照能力上限裁剪的数据
            }
            return isOverSpec;

        }

        /// <summary>
        /// Fallback ruling used when the native engine fails. It works on a copy of the request and
        /// clamps each media to at most 1920 wide and 1080 high. Each clamped media is recorded in
        /// its window's OverSpecInfos with error code -5.
        /// </summary>
        private static void DefaultOverSpec(ProgramData programReq, ref ProgramData programRes)
        {
            bool isOverSpec = false;
            // Only the copy is edited, so the caller's request keeps its original sizes as long as
            // CopyObject returns a copy.
            programRes = Helper.iJsonConvert.CopyObject(programReq) ?? programReq;
            foreach (var pageWindows in programRes.PageItems)
            {
                // Each page gets a new default OverSpecThroughput. The window-count check in
                // VideoTranscodingProtocolConversion later reads it.
                OverSpecThroughput info = new OverSpecThroughput();
                pageWindows.PageInfo.overSpecThroughput = info;
                foreach (var windows in pageWindows.PageInfo.WindowInfoList)
                {
                    var OversSpecMediaInfos = new List<MediaInfo>();
                    // Width and Height are strings and are parsed with int.Parse, so a non-numeric
                    // value throws. IsOverSpec's catch logs that.
                    foreach (var media in windows.MediaInfos)
                    {
                        bool modify = false;
                        // Worked example: 3840x2160 becomes 1920x1080, and 1280x2000 becomes
                        // 1280x1080. Both set modify and isOverSpec.
                        if (int.Parse(media.Width) > 1920)
                        {
                            media.Width = "1920";
                            modify = true;
                            isOverSpec = true;
                        }
                        if (int.Parse(media.Height) > 1080)
                        {
                            media.Height = "1080";
                            modify = true;
                            isOverSpec = true;
                        }

                        if (modify)
                        {
                            // The copy is taken after clamping, so OverSpecInfos holds the reduced
                            // target size, not the original.
                            var OversSpecMediaInfo = Helper.iJsonConvert.CopyObject(media) ?? media;
                            // The -5 code is the only error code this fallback records.
                            OversSpecMediaInfo.overSpecErrorCode = new List<int>() { -5 };
                            OversSpecMediaInfos.Add(OversSpecMediaInfo);
                        }
                    }

                    // Every window gets a list, empty when nothing was clamped, so later code can
                    // iterate OverSpecInfos.
                    windows.OverSpecInfos = OversSpecMediaInfos;
                }
            }
            // The program is over spec if any single media in any window was clamped.
            programRes.OverSpec = isOverSpec;
        }

        /// <summary>
        /// 超规格视频转换（发布专用，需取消时返回 Error_TransCodeCancel）
        /// </summary>
        /// <param name="playListDatas"></param>
        /// <param name="cancelToken"></param>
        /// <param name="progressCallback">发布流程中当前处理类型通知：转码中、等待转码、旋转中、等待旋转</param>
        /// <returns></returns>
        public OverSpecCode VideoTranscodingProtocolConversion(
            List<PlayListData> playListDatas,
            brireria.Core.Device.Model.Device.DeviceModel deviceModel,
            CancellationTokenSource cancelToken,
            PublishPreprocessCallback? progressCallback,
            ref string errorMsg)
        {
            // StageA: 旋转 — 无论设备规格如何，始终执行
            var rotateRet = VideoRotationProtocolConversion(playListDatas, cancelToken, progressCallback, ref errorMsg);
            // Rotation runs first, before any media is parsed. A rotated widget's
            // OriginalDataSource then already points at the rotated file when GetMediaInfo reads
            // it. A rotation failure ends the publish step here with its own mapped message.
            if (rotateRet != OverSpecCode.Success)
            {
                PublishMediaProgress.MapPublishMediaError(rotateRet, ref errorMsg);
                return rotateRet;
            }

            // A null SFConfig counts as no split support. This flag selects both the StageB branch
            // and whether StageC runs.
            bool deviceSupportSplit = deviceModel.SFConfig?.ConfigInfo.PlayManager.VideoSplit ?? false;
            NLogHelper.LogDebug(LogModuleType.PublishPrework,
                $"VideoSplit TestCase1: Device capability check, deviceSupportSplit={deviceSupportSplit}, " +
                $"playListCount={playListDatas.Count}");

            #region 超规格判定
            // Collects only the ruling results of programs judged over spec. Playlists without
            // video, or within spec, contribute nothing here.
            List<ProgramData> overSpecProgramDatas = new List<ProgramData>();
            foreach (var playListData in playListDatas)
            {
                ProgramData programData = new ProgramData();
                // Besides building programData, this appends to mediaInfosTempCopy, which
                // BuildVideoSplitPreparationDecision and StageB read below.
                bool isVideo = GetMediaInfo(playListData, deviceModel, ref programData);
                if (isVideo)
                {
                    ProgramData programTempResult = new ProgramData();
                    // programTempResult is replaced only when the program is over spec.
                    bool value = IsOverSpec(programData, ref programTempResult);
                    if (value)
                    {
                        overSpecProgramDatas.Add(programTempResult);
                    }
                    else
                    {
                        NLogHelper.LogDebug(LogModuleType.Overspec, "OverspecManager IsOverSpec false ");
                    }
                }
                else
                {
                    NLogHelper.LogDebug(LogModuleType.Overspec, "OverspecManager GetMediaInfo false ");
                }
            }
            #endregion

            // StageB: 转码（cropAndScale 裁剪与缩放同时处理）
            // 根据设备能力和裁剪能力判定，构建转码目标媒体信息
            VideoSplitManager.VideoSplitPreparationDecision? videoSplitDecision = null;
            // The decision is only built for split-capable devices. If it throws,
            // videoSplitDecision stays null and StageB returns Success without transcoding.
            if (deviceSupportSplit)
            {
                try
                {
                    var decisionManager = new VideoSplitManager();
                    // The decision reads the playlists, the over-spec results and the accumulated
                    // origin media list.
                    videoSplitDecision = decisionManager.BuildVideoSplitPreparationDecision(playListDatas, overSpecProgramDatas, mediaInfosTempCopy);
                    decisionManager.LogVideoSplitPreparationDecision(videoSplitDecision);
                }
                catch (Exception exDecision)
                {
                    NLogHelper.LogError(LogModuleType.PublishPrework, "VideoSplit BuildDecision exception: " + exDecision.Message, exDecision);
                }
            }

            #region 判断窗口超规格
            // The window-count check runs after the decision and before any transcoding. The first
            // page whose ActualWindowCount exceeds maxWindowCount aborts the publish with
            // Error_RuleFailed_OverWidget.
            foreach (var overSpecProgramData in overSpecProgramDatas)//1.计算超范围窗口数量；2.判断窗口是否超规
            {
                foreach (var pageWindows in overSpecProgramData.PageItems.Select(pageWindows => pageWindows.PageInfo))
                {
                    if (pageWindows.overSpecThroughput.maxWindowCount < pageWindows.overSpecThroughput.ActualWindowCount)
                    {
                        // The allowed window count is formatted into the suggestion text, and
                        // errorMsg becomes the failure text plus that suggestion.
                        string windowOverSpecResourece = string.Format(ResourceDictionaryManager.GetResource("PublishCheck_Overspec_ErrorSuggestion"), pageWindows.overSpecThroughput.maxWindowCount);
                        errorMsg = ResourceDictionaryManager.GetResource("PublishCheck_Overspec_TransCode_Failed_WidgetCountOverSpec") + "，" + windowOverSpecResourece;
                        return OverSpecCode.Error_RuleFailed_OverWidget;
                    }
                }
            }
            #endregion

            NLogHelper.LogDebug(LogModuleType.PublishPrework,
                $"VideoSplit TestCase1: Starting StageB (Transcoding), deviceSupportSplit={deviceSupportSplit}, " +
                $"overSpecPrograms={overSpecProgramDatas.Count}, playLists={playListDatas.Count}");
            NLogHelper.LogDebug(LogModuleType.PublishPrework, "VideoSplit TestCase3: Starting StageB transcoding logic test");
            OverSpecCode ret;
            // Split-capable devices build transcode targets per widget from the decision. Others
            // transcode straight from each over-spec program's OverSpecInfos.
            if (deviceSupportSplit)
            {
                NLogHelper.LogDebug(LogModuleType.PublishPrework, "VideoSplit TestCase3: Device supports split, executing VideoConvertForSplitDeviceStageB");
                ret = VideoConvertForSplitDeviceStageB(overSpecProgramDatas, playListDatas, videoSplitDecision, cancelToken, progressCallback);
            }
            else
            {
                NLogHelper.LogDebug(LogModuleType.PublishPrework, "VideoSplit TestCase3: Device does not support split, executing VideoConvertForCBB");
                ret = VideoConvertForCBB(overSpecProgramDatas, playListDatas, cancelToken, progressCallback);
            }
            NLogHelper.LogDebug(LogModuleType.PublishPrework,
                $"VideoSplit TestCase1: StageB completed, ret={ret}, deviceSupportSplit={deviceSupportSplit}");
            NLogHelper.LogDebug(LogModuleType.PublishPrework, $"VideoSplit TestCase3: StageB transcoding logic test completed, ret={ret}");

            // Splitting runs only when the device supports it and StageB succeeded. A StageB
            // failure or cancel skips it and is reported below.
            if (deviceSupportSplit && ret == OverSpecCode.Success)
            {
                NLogHelper.LogDebug(LogModuleType.PublishPrework,
                    $"VideoSplit TestCase1: Starting StageC (Splitting), deviceSupportSplit={deviceSupportSplit}, " +
                    $"playLists={playListDatas.Count}, splitCandidates={videoSplitDecision?.SplitCandidateCount ?? 0}");
                NLogHelper.LogDebug(LogModuleType.PublishPrework, "VideoSplit TestCase4: Starting StageC splitting logic test");
                try
                {
                    var splitManager = new VideoSplitManager();
                    // ret is overwritten by the split result, so a split failure or cancel decides
                    // the final code.
                    ret = splitManager.SplitVideosAndWriteSegments(playListDatas, cancelToken, progressCallback);
                    NLogHelper.LogDebug(LogModuleType.PublishPrework,
                        $"VideoSplit TestCase1: StageC completed, ret={ret}, deviceSupportSplit={deviceSupportSplit}");
                    NLogHelper.LogDebug(LogModuleType.PublishPrework, $"VideoSplit TestCase4: StageC splitting logic test completed, ret={ret}");
                }
                catch (Exception exSplit)
                {
                    NLogHelper.LogError(LogModuleType.PublishPrework,
                        $"VideoSplit StageC exception: {exSplit.Message}, playLists={playListDatas.Count}", exSplit);
                    // An exception in splitting is reported as a transcode failure.
                    ret = OverSpecCode.Error_TransCodeFailed;
                }
            }
            else if (!deviceSupportSplit)
            {
                NLogHelper.LogDebug(LogModuleType.PublishPrework, "VideoSplit TestCase1: Skipping StageC (deviceSupportSplit=false)");
            }
            else
            {
                NLogHelper.LogDebug(LogModuleType.PublishPrework, $"VideoSplit TestCase1: Skipping StageC (StageB failed, ret={ret})");
            }

            // errorMsg is replaced for any non-success result of StageB or StageC: a cancel
            // message for Error_TransCodeCancel, and one generic transcode-failure message for
            // everything else.
            if (ret == OverSpecCode.Error_TransCodeCancel)
            {
                errorMsg = ResourceDictionaryManager.GetResource("TaskCenter_Failed_PublishCancel");
            }
            else if (ret != OverSpecCode.Success)
            {
                errorMsg = ResourceDictionaryManager.GetResource("PublishCheck_Overspec_TransCode_Failed");
            }

            return ret;
        }

        /// <summary>
        /// StageB: 设备支持拆分且有 nCheckSplitVideoMediaInfo 候选时的转码构建。
        /// 覆盖三类情况：
        /// 1. nonResolutionOverSpec — 帧率/码率/编码格式超规格 → cropAndScale + 高帧率/码率/格式补偿
        /// 2. splitCandidates — 需要拆分（宽 > 4096）→ cropAndScale 补偿分辨率
        /// 3. otherTranscodes — 无其他超规格但需要转码（SDR→HDR 等）→ cropAndScale 补偿分辨率
        /// 全部统一走 VideoConvertForCBB → cropAndScale，裁剪与缩放同时处理。
        /// </summary>
        private OverSpecCode VideoConvertForSplitDeviceStageB(
            List<ProgramData> overSpecProgramDatas,
            List<PlayListData> playListDatas,
            VideoSplitManager.VideoSplitPreparationDecision? videoSplitDecision,
            CancellationTokenSource cancelToken,
            PublishPreprocessCallback? progressCallback)
        {
            // Builds the list of widgets to transcode on a split-capable device from three
            // disjoint groups: non-resolution over-spec videos, split candidates, and other videos
            // with an over-spec target. All of them run through one VideoConvertForCBB call.
            NLogHelper.LogInfo(LogModuleType.PublishPrework,
                $"VideoSplit StageB: Starting, nonResolutionOverSpecCount={videoSplitDecision?.NonResolutionOverSpecMediaCount ?? 0}, " +
                $"splitCandidateCount={videoSplitDecision?.SplitCandidateCount ?? 0}");

            // No decision means nothing to transcode; this is also reached when building the
            // decision threw.
            if (videoSplitDecision == null)
            {
                NLogHelper.LogInfo(LogModuleType.PublishPrework, "VideoSplit StageB: videoSplitDecision is null, skipping transcoding");
                return OverSpecCode.Success;
            }

            // Maps widget Uuid to the media parsed by GetMediaInfo, taken from the instance-wide
            // list.
            var originByWidgetUuid = BuildOriginMediaInfoIndexByWidgetUuid(mediaInfosTempCopy);
            // Maps widget Uuid to the ruling engine's OverSpecInfos entry, the target the device
            // accepts.
            var targetByWidgetUuid = BuildOverSpecTargetMediaInfoIndexByWidgetUuid(overSpecProgramDatas);

            // Sets are built so the builders can test membership per widget.
            var splitCandidates = new HashSet<string>(videoSplitDecision.SplitCandidateWidgetUuids);
            var nonResolutionOverSpec = new HashSet<string>(videoSplitDecision.NonResolutionOverSpecWidgetUuids);

            NLogHelper.LogDebug(LogModuleType.PublishPrework,
                $"VideoSplit StageB: Building transcode widgets, originMediaCount={originByWidgetUuid.Count}, " +
                $"targetMediaCount={targetByWidgetUuid.Count}, splitCandidates={splitCandidates.Count}, " +
                $"nonResolutionOverSpec={nonResolutionOverSpec.Count}");

            var widgetsNeedTranscode = new List<WidgetData>();

            if (nonResolutionOverSpec.Count > 0)
            {
                NLogHelper.LogDebug(LogModuleType.PublishPrework,
                    $"VideoSplit TestCase3: Processing non-resolution over-spec videos, count={nonResolutionOverSpec.Count}");
                // These widgets may also be split candidates; their resolution is then merged with
                // the split check inside the builder.
                var widgets = BuildNonResolutionOverSpecTranscodeWidgets(
                    playListDatas, videoSplitDecision.NonResolutionOverSpecWidgetUuids, splitCandidates,
                    originByWidgetUuid, targetByWidgetUuid);
                widgetsNeedTranscode.AddRange(widgets);
                NLogHelper.LogDebug(LogModuleType.PublishPrework,
                    $"VideoSplit TestCase3: Non-resolution over-spec widgets built, count={widgets.Count}");
            }

            if (splitCandidates.Count > 0)
            {
                NLogHelper.LogDebug(LogModuleType.PublishPrework,
                    $"VideoSplit TestCase3: Processing split candidate videos, count={splitCandidates.Count}");
                // This builder skips uuids already in nonResolutionOverSpec, so no widget is
                // prepared by both of the first two builders.
                var widgets = BuildSplitCandidateTranscodeWidgets(playListDatas, splitCandidates, nonResolutionOverSpec, originByWidgetUuid, targetByWidgetUuid);
                widgetsNeedTranscode.AddRange(widgets);
                NLogHelper.LogDebug(LogModuleType.PublishPrework,
                    $"VideoSplit TestCase3: Split candidate widgets built, count={widgets.Count}");
            }

            NLogHelper.LogDebug(LogModuleType.PublishPrework, "VideoSplit TestCase3: Processing other transcode videos");
            // This runs unconditionally and skips both sets, picking up videos the ruling flagged
            // for other reasons.
            var otherWidgets = BuildOtherTranscodeWidgets(playListDatas, splitCandidates, nonResolutionOverSpec, originByWidgetUuid, targetByWidgetUuid);
            widgetsNeedTranscode.AddRange(otherWidgets);
            NLogHelper.LogDebug(LogModuleType.PublishPrework,
                $"VideoSplit TestCase3: Other transcode widgets built, count={otherWidgets.Count}");

            // The first widget object per Uuid is kept, so a Uuid reached more than once, for
            // example from several playlists, is transcoded once in this call.
            var uniqueWidgets = widgetsNeedTranscode
                .GroupBy(w => w.Uuid.ToString())
                .Select(g => g.First())
                .ToList();

            // An empty list returns Success without touching the semaphore.
            if (uniqueWidgets.Count == 0)
            {
                NLogHelper.LogInfo(LogModuleType.PublishPrework, "VideoSplit StageB: No widgets need transcoding (all cached or skipped)");
                return OverSpecCode.Success;
            }

            // These three counts are only used in the log line below.
            var nonResolutionWidgetCount = uniqueWidgets.Count(w => nonResolutionOverSpec.Contains(w.Uuid.ToString()));
            var splitCandidateWidgetCount = uniqueWidgets.Count(w => splitCandidates.Contains(w.Uuid.ToString()));
            var otherWidgetCount = uniqueWidgets.Count(w =>
                !nonResolutionOverSpec.Contains(w.Uuid.ToString()) && !splitCandidates.Contains(w.Uuid.ToString()));
            NLogHelper.LogInfo(LogModuleType.PublishPrework,
                $"VideoSplit StageB: Starting transcoding, widgetCount={uniqueWidgets.Count}, " +
                $"nonResolutionOverSpecCount={nonResolutionWidgetCount}, " +
                $"splitCandidateCount={splitCandidateWidgetCount}, " +
                $"otherTranscodeCount={otherWidgetCount}");

            // The list overload resolves cache hits first and takes the transcoding semaphore only
            // if something is left to convert.
            var ret = VideoConvertForCBB(uniqueWidgets, progressCallback, cancelToken);
            NLogHelper.LogInfo(LogModuleType.PublishPrework,
                $"VideoSplit StageB: Transcoding completed, ret={ret}, widgetCount={uniqueWidgets.Count}");

            return ret;
        }

        /// <summary>
        /// Maps mediaExtend (the widget Uuid) to the OverSpecInfos entry across all over-spec
        /// programs. Null programs, pages, windows and entries are skipped. When a Uuid repeats,
        /// the last entry seen wins.
        /// </summary>
        private static Dictionary<string, MediaInfo> BuildOverSpecTargetMediaInfoIndexByWidgetUuid(List<ProgramData> overSpecProgramDatas)
        {
            var index = new Dictionary<string, MediaInfo>();
            foreach (var programData in overSpecProgramDatas)
            {
                if (programData?.PageItems == null)
                {
                    continue;
                }

                foreach (var pageItem in programData.PageItems)
                {
                    foreach (var windowInfo in pageItem?.PageInfo?.WindowInfoList ?? new List<WindowInfo>())
                    {
                        foreach (var overSpecInfo in windowInfo?.OverSpecInfos ?? new List<MediaInfo>())
                        {
                            if (overSpecInfo == null || string.IsNullOrEmpty(overSpecInfo.mediaExtend)) continue;
                            // The indexer overwrites, so duplicates do not throw.
                            index[overSpecInfo.mediaExtend] = overSpecInfo;
                        }
                    }
                }
            }
            return index;
        }

        /// <summary>
        /// 原始媒体信息索引（按 widgetUuid 查找）
        /// </summary>
        private static Dictionary<string, MediaInfo> BuildOriginMediaInfoIndexByWidgetUuid(IReadOnlyCollection<MediaInfo> originMediaInfos)
        {
            // Entries without a mediaExtend are skipped, and a repeated Uuid keeps the last entry.
            // Because mediaInfosTempCopy is appended in call order, the most recent parse of a
            // widget wins.
            var index = new Dictionary<string, MediaInfo>();
            foreach (var mediaInfo in originMediaInfos)
            {
                if (mediaInfo == null || string.IsNullOrEmpty(mediaInfo.mediaExtend))
                {
                    continue;
                }

                index[mediaInfo.mediaExtend] = mediaInfo;
            }

            return index;
        }

        /// <summary>
        /// 非分辨率超规格媒体（分辨率≤上限，但帧率/码率/格式超规格）转码构建
        /// cropAndScale 裁剪与缩放同时处理，进入统一的 cropAndScale</summary>
        private List<WidgetData> BuildNonResolutionOverSpecTranscodeWidgets(
            List<PlayListData> playListDatas,
            IReadOnlyCollection<string> nonResolutionOverSpecWidgetUuids,
            HashSet<string> splitCandidates,
            Dictionary<string, MediaInfo> originByWidgetUuid,
            Dictionary<string, MediaInfo> targetByWidgetUuid)
        {
            // Widgets qualify only when their Uuid is in the non-resolution set and both an origin
            // and a target media exist. The file md5 must also be non-empty.
            var uuidSet = new HashSet<string>(nonResolutionOverSpecWidgetUuids);
            var widgetsNeedTranscode = new List<WidgetData>();

            foreach (var widget in EnumerateVideoWidgets(playListDatas))
            {
                var widgetUuid = widget.Uuid.ToString();
                if (!uuidSet.Contains(widgetUuid)) continue;
                if (!originByWidgetUuid.TryGetValue(widgetUuid, out var origin)) continue;
                if (!targetByWidgetUuid.TryGetValue(widgetUuid, out var target))
                {
                    continue;
                }

                // The md5 names both the split-check request and the transcode output file.
                var md5string = Helper.FileManager.GetMD5WithFilePath(widget.OriginalDataSource, false);
                if (string.IsNullOrEmpty(md5string)) continue;

                // The name sent to the split check is the md5, a dot, and origin.Postfix.
                var md5FileName = md5string + "." + origin.Postfix;
                // The merged target keeps the origin resolution and takes codec, postfix, frame
                // rate and byte rate from the over-spec target.
                var targetMediaInfo = BuildMergedTranscodeTargetForNonResolutionOverSpec(origin, target);

                // 场景B：非分辨率超规格 + 拆分候选 → 需要检查拆分候选逻辑对分辨率的影响
                if (splitCandidates.Contains(widgetUuid))
                {
                    NLogHelper.LogDebug(LogModuleType.PublishPrework,
                        $"VideoSplit TestCase3: Non-resolution over-spec video is also split candidate, calling nCheckSplitVideoMediaInfo to check scaling requirement, widgetUuid={widgetUuid}");

                    // Width and Height are overwritten only when the native split check returns a
                    // different size. The codec and rate fields taken from the over-spec target
                    // stay as they are.
                    if (TryGetSplitCheckTargetMediaInfo(md5FileName, targetMediaInfo, out var splitCheckTarget) &&
                        splitCheckTarget != null)
                    {
                        // 拆分候选逻辑返回了不同的分辨率（表示需要缩放）
                        // 取拆分候选逻辑的宽高（因为拆分候选逻辑考虑了拆分后每段的宽高要求）
                        NLogHelper.LogDebug(LogModuleType.PublishPrework,
                            $"VideoSplit TestCase3: Scaling requirement merged, widgetUuid={widgetUuid}, " +
                            $"originalResolution={targetMediaInfo.Width}x{targetMediaInfo.Height}, " +
                            $"scaledResolution={splitCheckTarget.Width}x{splitCheckTarget.Height}");

                        // 用拆分候选逻辑的分辨率覆盖
                        targetMediaInfo.Width = splitCheckTarget.Width;
                        targetMediaInfo.Height = splitCheckTarget.Height;
                    }
                }

                // This sets the output file name and the transcode request on the widget; the
                // widget itself is converted later in VideoConvertForCBB.
                PrepareWidgetTranscoding(widget, md5string, targetMediaInfo);
                widgetsNeedTranscode.Add(widget);
            }

            return widgetsNeedTranscode;
        }

        /// <summary>
        /// 拆分候选视频（decision.SplitCandidateWidgetUuids）转码构建
        /// 每个候选都必须重新执行转码判定（之前 nonResolutionOverSpec 的转码结果不能直接继承到拆分候选）
        /// </summary>
        /// <remarks>
        /// 超规格转码判定绝对规则（补充）
        /// 
        /// 场景A：拆分候选压缩后宽度不超过阈值且命中超规格表（overSpecTarget != null）
        /// - 使用超规格表（GetOverSpecSize）的媒体信息进行转码
        /// - 不再额外使用拆分候选判定的 target（targetMediaInfo）
        /// 
        /// 场景B：其余情况
        /// - 使用拆分候选逻辑（nCheckSplitVideoMediaInfo）的媒体信息进行转码
        /// - 拆分候选逻辑返回的物理尺寸已经满足：拆分分段 + StitchLimit + 容错范围
        /// </remarks>
        private List<WidgetData> BuildSplitCandidateTranscodeWidgets(
            List<PlayListData> playListDatas,
            HashSet<string> splitCandidates,
            HashSet<string> nonResolutionOverSpec,
            Dictionary<string, MediaInfo> originByWidgetUuid,
            Dictionary<string, MediaInfo> targetByWidgetUuid)
        {
            // Split candidates not already handled as non-resolution over-spec are re-judged
            // through the native split check. A widget is skipped when the check fails or returns
            // an unchanged size.
            var widgetsNeedTranscode = new List<WidgetData>();
            foreach (var widget in EnumerateVideoWidgets(playListDatas))
            {
                var widgetUuid = widget.Uuid.ToString();
                if (!splitCandidates.Contains(widgetUuid)) continue;
                // These widgets were prepared by BuildNonResolutionOverSpecTranscodeWidgets.
                if (nonResolutionOverSpec.Contains(widgetUuid)) continue;
                if (widget.OriginalDataSource == null) continue;
                // Unlike the other builders, no over-spec target is needed to enter; it is looked
                // up only after the width test below.
                if (!originByWidgetUuid.TryGetValue(widgetUuid, out var origin)) continue;

                var md5string = Helper.FileManager.GetMD5WithFilePath(widget.OriginalDataSource, false);
                if (string.IsNullOrEmpty(md5string)) continue;

                // The split check is asked about the md5 file name rather than the original path;
                // see TryGetSplitCheckTargetMediaInfo.
                var md5FileName = md5string + "." + origin.Postfix;

                // 绝对规则：拆分候选复用拆分候选判定的转码中间结果
                // 拆分候选判定已经包含了 SplitStitchWidthValue + 容错范围
                NLogHelper.LogDebug(LogModuleType.PublishPrework,
                    $"VideoSplit TestCase3: Split candidate video, calling nCheckSplitVideoMediaInfo to check if transcoding needed, " +
                    $"widgetUuid={widgetUuid}, originalResolution={origin.Width}x{origin.Height}");

                // The request is an unchanged copy of the origin, so the check starts from the
                // source's own size.
                var splitCheckTarget = BuildMergedTranscodeTargetForSplitCandidate(origin);

                // False covers a native failure, a null result and an unchanged size, so only
                // widgets the check wants resized go on.
                if (!TryGetSplitCheckTargetMediaInfo(md5FileName, splitCheckTarget, out var targetMediaInfo) || targetMediaInfo == null)
                {
                    NLogHelper.LogDebug(LogModuleType.PublishPrework,
                        $"VideoSplit StageB: Split candidate check failed or no resolution change, widgetUuid={widgetUuid}, skipping transcoding");
                    continue;
                }

                // Compares the size returned by the check with the origin copy's size. An equal
                // pair is skipped as needing no transcode.
                if (string.Equals(splitCheckTarget.Width, targetMediaInfo.Width, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(splitCheckTarget.Height, targetMediaInfo.Height, StringComparison.OrdinalIgnoreCase))
                {
                    NLogHelper.LogDebug(LogModuleType.PublishPrework,
                        $"VideoSplit StageB: Split candidate no resolution change, " +
                        $"widgetUuid={widgetUuid}, width={splitCheckTarget.Width}, height={splitCheckTarget.Height}, skipping transcoding");
                    continue;
                }

                // 拆分候选是否使用 overSpecTarget 的判定
                // 当压缩后的宽度不超过阈值时，使用 overSpecTarget
                // 当压缩后的宽度超出阈值时，保持压缩后的尺寸
                if (int.TryParse(targetMediaInfo.Width, out var compressedWidth) && 
                    compressedWidth <= 4096)
                {
                    // Worked example: origin 7680x2160, check returns 3840x1080. 3840 is at most
                    // 4096, so the over-spec table entry is used if present. If the check instead
                    // returns 5120x1440, the code goes to the end and keeps 5120x1440. A
                    // non-numeric width also goes to the end.
                    if (!targetByWidgetUuid.TryGetValue(widgetUuid, out var overSpecTarget))
                    {
                        NLogHelper.LogWarn(LogModuleType.PublishPrework,
                            $"VideoSplit StageB: Split candidate compressed width <= threshold but no overSpec target found, " +
                            $"widgetUuid={widgetUuid}, compressedWidth={compressedWidth}, threshold={4096}, " +
                            $"using compressed resolution anyway");
                        // 未找到超规格目标，保持压缩后的尺寸
                        PrepareWidgetTranscoding(widget, md5string, targetMediaInfo);
                        // With no table entry, the compressed size from the split check is used
                        // instead.
                        widgetsNeedTranscode.Add(widget);
                        continue;
                    }

                    // 使用超规格表的媒体信息作为转码目标
                    var finalTarget = BuildMergedTranscodeTargetForSplitCandidateWithOverSpecResolution(origin, overSpecTarget);

                    // The final target is a copy of the over-spec entry, so its resolution, codec,
                    // postfix, FPS and byte rate all come from the table.
                    NLogHelper.LogInfo(LogModuleType.PublishPrework,
                        $"VideoSplit StageB: Split candidate compressed width <= threshold, using overSpec target, " +
                        $"widgetUuid={widgetUuid}, compressedResolution={targetMediaInfo.Width}x{targetMediaInfo.Height}, " +
                        $"overSpecResolution={overSpecTarget.Width}x{overSpecTarget.Height}, " +
                        $"overSpecCodec={overSpecTarget.Codec}, overSpecPostfix={overSpecTarget.Postfix}, " +
                        $"overSpecFPS={overSpecTarget.FramesPerSecond}, overSpecByteRate={overSpecTarget.ByteRate}, " +
                        $"finalResolution={finalTarget.Width}x{finalTarget.Height}");

                    // The over-spec table target replaces the split-check size entirely on this
                    // path.
                    PrepareWidgetTranscoding(widget, md5string, finalTarget);
                    widgetsNeedTranscode.Add(widget);
                    continue;
                }

                // 压缩后的宽度超出阈值，保持压缩后的尺寸
                NLogHelper.LogInfo(LogModuleType.PublishPrework,
                    $"VideoSplit StageB: Split candidate needs transcoding, widgetUuid={widgetUuid}, " +
                    $"original={splitCheckTarget.Width}x{splitCheckTarget.Height}, compressed={targetMediaInfo.Width}x{targetMediaInfo.Height}, " +
                    $"compressedWidth={compressedWidth}, threshold={4096}, using compressed resolution");

                // Also reached when targetMediaInfo.Width does not parse; compressedWidth is then
                // 0 in the log.
                PrepareWidgetTranscoding(widget, md5string, targetMediaInfo);
                widgetsNeedTranscode.Add(widget);
            }
            return widgetsNeedTranscode;
        }

        /// <summary>
        /// 其他需要转码的视频（splitCandidates 和 nonResolutionOverSpec 之外的视频）转码构建
        /// </summary>
        private List<WidgetData> BuildOtherTranscodeWidgets(
            List<PlayListData> playListDatas,
            HashSet<string> splitCandidates,
            HashSet<string> nonResolutionOverSpec,
            Dictionary<string, MediaInfo> originByWidgetUuid,
            Dictionary<string, MediaInfo> targetByWidgetUuid)
        {
            // Covers videos in neither decision set that still have an over-spec target. The
            // target is used as-is, so the ruling engine's size and codec are what the file is
            // converted to.
            var widgets = new List<WidgetData>();
            // The skip set is the union of both decision sets.
            var skipUuids = new HashSet<string>(splitCandidates);
            skipUuids.UnionWith(nonResolutionOverSpec);

            foreach (var widget in EnumerateVideoWidgets(playListDatas))
            {
                var widgetUuid = widget.Uuid.ToString();
                if (skipUuids.Contains(widgetUuid)) continue;
                if (widget.OriginalDataSource == null) continue;
                // Only widgets the ruling engine listed in some OverSpecInfos are converted here;
                // the origin entry is required too.
                if (!targetByWidgetUuid.TryGetValue(widgetUuid, out var target)) continue;
                if (!originByWidgetUuid.TryGetValue(widgetUuid, out var origin)) continue;

                var md5string = Helper.FileManager.GetMD5WithFilePath(widget.OriginalDataSource, false);
                if (string.IsNullOrEmpty(md5string)) continue;

                // The target is passed directly without merging with the origin.
                PrepareWidgetTranscoding(widget, md5string, target);
                widgets.Add(widget);

                NLogHelper.LogDebug(LogModuleType.PublishPrework,
                    $"VideoSplit StageB: Other transcode widget added, widgetUuid={widgetUuid}, " +
                    $"targetResolution={target.Width}x{target.Height}, targetCodec={target.Codec}, " +
                    $"targetPostfix={target.Postfix}, targetFPS={target.FramesPerSecond}, targetByteRate={target.ByteRate}");
            }

            return widgets;
        }

        /// <summary>
        /// The returned copy is later edited only inside TryGetSplitCheckTargetMediaInfo's own
        /// copy, so the origin index entry keeps its values.
        /// </summary>
        private static MediaInfo BuildMergedTranscodeTargetForSplitCandidate(MediaInfo origin)
        {
            // 绝对规则：拆分候选应复用拆分候选判定（nCheckSplitVideoMediaInfo）的转码中间结果。
            // 不在转码侧二次“融合取 max”，否则会导致：
            // - 判定结果与最终输出不一致（例如 4096 边界被 overSpecTarget 的 5120 覆盖）
            // - 产物尺寸偏离 splitCheckTarget，拆分分段/拼装端追平无法精确命中目标
            return Helper.iJsonConvert.CopyObject(origin) ?? origin;
        }

        /// <summary>
        /// 拆分候选在压缩后的宽度 <= threshold 时，使用超规格表的媒体信息作为转码目标
        /// </summary>
        private static MediaInfo BuildMergedTranscodeTargetForSplitCandidateWithOverSpecResolution(MediaInfo origin, MediaInfo overSpecTarget)
        {
            // A copy of the table entry is returned so the target index entry and the prepared
            // widget do not share an object.
            return Helper.iJsonConvert.CopyObject(overSpecTarget) ?? overSpecTarget;
        }

        /// <summary>
        /// 非分辨率超规格（码率/帧率/编码格式超规格）媒体的转码目标融合
        /// 分辨率保持 origin 的值（因为分辨率本身没有超规格），
        /// 但编码格式（Codec）和容器格式（Postfix）必须使用超规格目标，
        /// 因为分辨率≤上限的视频如果编码格式不同（如 H.265 vs H.264），输出文件会失败
        /// </summary>
        private static MediaInfo BuildMergedTranscodeTargetForNonResolutionOverSpec(MediaInfo origin, MediaInfo overSpecTarget)
        {
            // Worked example: origin 1920x1080 at 60 fps, target 30 fps with another codec. The
            // result is 1920x1080 with the target's codec, postfix, 30 fps and the target byte
            // rate. Every other field, such as IsHdr or AudioCodec, comes from the origin.
            var target = Helper.iJsonConvert.CopyObject(origin) ?? origin;
            // 绝对规则：编码格式和容器格式必须跟随超规格目标
            // 只有编码格式匹配才能保证输出文件正常（格式不同的转码会失败）
            target.Codec = overSpecTarget.Codec;
            target.Postfix = overSpecTarget.Postfix;
            // 帧率更新为超规格目标
            target.FramesPerSecond = overSpecTarget.FramesPerSecond;
            // 码率更新为超规格目标
            target.ByteRate = overSpecTarget.ByteRate;
            return target;
        }

        /// <summary>
        /// Rotates every video widget whose normalized angle is nonzero. The transcoding semaphore
        /// is taken only when at least one rotated output is missing from the cache; when every
        /// output is cached, no semaphore is used.
        /// </summary>
        public OverSpecCode VideoRotationProtocolConversion(
            List<PlayListData> playListDatas,
            CancellationTokenSource cancelToken,
            PublishPreprocessCallback? progressCallback,
            ref string errorMsg)
        {
            // Only widgets with a non-null source are enumerated, and the list is materialized
            // before any widget is changed.
            var widgetsNeedRotate = EnumerateVideoWidgets(playListDatas)
                .Where(w => RotationAngleHelper.NormalizeToStep90(w.RotationAngle) != 0)
                .ToList();

            int total = widgetsNeedRotate.Count;

            // With nothing to rotate, no progress is reported.
            if (total == 0)
            {
                return OverSpecCode.Success;
            }

            // Widgets whose output path cannot be worked out, such as a missing source file, are
            // not counted. If that applies to all of them, processing runs without the semaphore
            // and returns Error_RotateFailed at the source check.
            int needRotateCount = CountWidgetsNeedingCbbRotate(widgetsNeedRotate);

            if (needRotateCount == 0)
            {
                // Everything is cached, so processing only repoints the widgets and reports
                // progress.
                return ProcessVideoRotationWidgets(widgetsNeedRotate, total, cancelToken, progressCallback, ref errorMsg);
            }

            // 只有确定需要 CBB 时才进入发布全局信号量
            progressCallback?.Invoke(PublishMediaProgress.WaitingRotate());
            try
            {
                NLogHelper.LogDebug(LogModuleType.PublishPrework,
                    $"VideoSplit TestCase6: Waiting for transcoding semaphore (rotate operation), widgetCount={needRotateCount}");
                // Acquisition sits in its own try, so a cancel while waiting returns before the
                // try/finally that releases. Nothing is released that was not taken.
                PublichTaskManager.GetInstance().WaitForTranscodingAsync(cancelToken.Token);
                NLogHelper.LogDebug(LogModuleType.PublishPrework,
                    "VideoSplit TestCase6: Acquired transcoding semaphore (rotate operation)");
            }
            catch (OperationCanceledException)
            {
                NLogHelper.LogDebug(LogModuleType.PublishPrework,
                    "VideoSplit TestCase6: Rotate task cancelled while waiting for semaphore");
                return OverSpecCode.Error_TransCodeCancel;
            }

            try
            {
                // The finally releases the semaphore on every exit from processing, including
                // failure returns.
                return ProcessVideoRotationWidgets(widgetsNeedRotate, total, cancelToken, progressCallback, ref errorMsg);
            }
            finally
            {
                NLogHelper.LogDebug(LogModuleType.PublishPrework,
                    "VideoSplit TestCase6: Releasing transcoding semaphore (rotate operation)");
                PublichTaskManager.GetInstance().ReleaseTranscoding();
            }
        }

        /// <summary>
        /// Counts widgets whose stable rotated output file does not exist yet. The path is built
        /// exactly as ProcessVideoRotationWidgets builds it.
        /// </summary>
        private static int CountWidgetsNeedingCbbRotate(List<WidgetData> widgetsNeedRotate)
        {
            int need = 0;
            foreach (var widget in widgetsNeedRotate)
            {
                // Widgets without a computable path are left out of the count.
                if (!TryGetVideoRotateOutPath(widget, out var outPath))
                {
                    continue;
                }

                if (!File.Exists(outPath))
                {
                    need++;
                }
            }

            return need;
        }

        /// <summary>
        /// Rotates the widgets one by one. A cached rotated file is reused; otherwise
        /// nRotateVideoExp writes a temp file that is then renamed to the stable cache path. The
        /// first cancel or failure aborts the rest, and widgets already handled keep their new
        /// paths.
        /// </summary>
        private OverSpecCode ProcessVideoRotationWidgets(
            List<WidgetData> widgetsNeedRotate,
            int total,
            CancellationTokenSource cancelToken,
            PublishPreprocessCallback? progressCallback,
            ref string errorMsg)
        {
            // Counts widgets finished, by cache hit or by rotation, for the progress schedule.
            int completed = 0;
            // Progress starts at 0 before the first widget.
            progressCallback?.Invoke(PublishMediaProgress.Rotating(0));

            foreach (var widget in widgetsNeedRotate)
            {
                // 1) 取消
                if (cancelToken.IsCancellationRequested)
                {
                    return OverSpecCode.Error_TransCodeCancel;
                }

                // Angle 0 is skipped without counting toward completed.
                var angle = RotationAngleHelper.NormalizeToStep90(widget.RotationAngle);
                if (angle == 0)
                {
                    continue;
                }

                try
                {
                    var sourcePath = widget.OriginalDataSource;
                    // A missing source file fails the whole rotation step.
                    if (string.IsNullOrEmpty(sourcePath) || !File.Exists(sourcePath))
                    {
                        NLogHelper.LogError(LogModuleType.GLogTrackingPoint,
                            $"[MediaTransform] publish rotate sourceMissing uuid={widget.Uuid} path={sourcePath}");
                        return OverSpecCode.Error_RotateFailed;
                    }

                    // The md5 is taken with the same true argument as TryGetVideoRotateOutPath, so
                    // the cache file names match what was counted.
                    var md5 = Helper.FileManager.GetMD5WithFilePath(sourcePath, true);
                    if (string.IsNullOrEmpty(md5))
                    {
                        NLogHelper.LogError(LogModuleType.GLogTrackingPoint,
                            $"[MediaTransform] publish rotate noMd5 uuid={widget.Uuid} path={sourcePath}");
                        return OverSpecCode.Error_RotateFailed;
                    }

                    // The extension includes its leading dot and ends the rotated file name.
                    var postfix = Path.GetExtension(sourcePath);
                    var fileName = Helper.ImageTransformStateHelper.BuildVideoRotateFileName(md5, angle, postfix);
                    // false gives the stable cache path; the true call below gives the temp path
                    // for the same name.
                    var outPath = Config.CommonFolderHelper.GetVideoRotatePath(md5, fileName, false);
                    if (string.IsNullOrEmpty(outPath))
                    {
                        NLogHelper.LogError(LogModuleType.GLogTrackingPoint,
                            $"[MediaTransform] publish rotate emptyOutPath uuid={widget.Uuid}");
                        return OverSpecCode.Error_RotateFailed;
                    }

                    // 2) 按输出缓存（cache/video_rotate/{md5}/）复用
                    if (File.Exists(outPath))
                    {
                        ApplyRotatedWidgetPath(widget, outPath);
                        NLogHelper.LogInfo(LogModuleType.GLogTrackingPoint,
                            $"[MediaTransform] publish rotate cacheHit uuid={widget.Uuid} out={outPath}");
                        completed++;
                        ReportRotateProgress(progressCallback, completed, total);
                        continue;
                    }

                    // 3) 缓存未命中：CBB 旋转（输出先落临时文件，成功后再 move 到标准缓存路径）
                    var tempOut = CommonFolderHelper.GetVideoRotatePath(md5, fileName, true);
                    if (string.IsNullOrEmpty(tempOut))
                    {
                        NLogHelper.LogError(LogModuleType.GLogTrackingPoint,
                            $"[MediaTransform] publish rotate emptyTempPath uuid={widget.Uuid}");
                        return OverSpecCode.Error_RotateFailed;
                    }

                    // A leftover temp file from an earlier run is removed first, so the existence
                    // check after rotation only sees this run's output.
                    FileHelper.TryDeleteFile(tempOut);
                    // The callback logs the payload and passes progress to
                    // VideoRotationCbbCallback.Handle. When the token is cancelled it can request
                    // a native cancel through nCancelMediaTranscoding.
                    var retCode = CbbOfSpecMedia.Instance.nRotateVideoExp(sourcePath, angle, 2, tempOut, (code, res) =>
                    {
                        var responseJson = Marshal.PtrToStringUTF8(res);
                        NLogHelper.LogDebug(LogModuleType.GLogTrackingPoint,
                            $"[MediaTransform] publish rotate cb uuid={widget.Uuid} code={code} payload={responseJson}");
                        VideoRotationCbbCallback.Handle(code, responseJson, completed,
                            total,
                            rotateInternal => progressCallback?.Invoke(PublishMediaProgress.Rotating(rotateInternal)),
                            cancelRequested: cancelToken.IsCancellationRequested,
                            requestCbbCancel: () => CbbOfSpecMedia.Instance.nCancelMediaTranscoding(true, static (_, _) => { }));
                    });

                    // Cancellation is checked before the return code, so a cancel during rotation
                    // is reported as a cancel and not as a failure. The temp file is deleted.
                    if (cancelToken.IsCancellationRequested || VideoRotationCbbCallback.IsUserCancel(retCode))
                    {
                        FileHelper.TryDeleteFile(tempOut);
                        return OverSpecCode.Error_TransCodeCancel;
                    }

                    // Success needs both a zero return code and a temp file on disk.
                    if (retCode != (int)OverSpecInterfaceErrorCode.Success || !File.Exists(tempOut))
                    {
                        FileHelper.TryDeleteFile(tempOut);
                        NLogHelper.LogError(LogModuleType.GLogTrackingPoint,
                            $"[MediaTransform] publish rotate fail uuid={widget.Uuid} angle={angle} ret={retCode}");
                        return OverSpecCode.Error_RotateFailed;
                    }

                    // The temp file becomes visible at the stable path only after a successful
                    // rename, so a half-written file is never taken as a cache hit.
                    if (!FileHelper.RenameFile(tempOut, outPath))
                    {
                        FileHelper.TryDeleteFile(tempOut);
                        NLogHelper.LogError(LogModuleType.GLogTrackingPoint,
                            $"[MediaTransform] publish rotate moveFail uuid={widget.Uuid} temp={tempOut} out={outPath}");
                        return OverSpecCode.Error_RotateFailed;
                    }

                    // From here on the widget refers to the rotated file and has angle 0.
                    ApplyRotatedWidgetPath(widget, outPath);
                    NLogHelper.LogInfo(LogModuleType.GLogTrackingPoint,
                        $"[MediaTransform] publish rotate ok uuid={widget.Uuid} out={outPath}");
                    completed++;
                    ReportRotateProgress(progressCallback, completed, total);
                }
                catch (Exception ex)
                {
                    // Any exception for one widget fails the whole rotation step.
                    NLogHelper.LogError(LogModuleType.GLogTrackingPoint,
                        $"[MediaTransform] publish rotate exception uuid={widget.Uuid}", ex);
                    return OverSpecCode.Error_RotateFailed;
                }
            }

            return OverSpecCode.Success;
        }

        /// <summary>
        /// Works out the stable rotated cache path for a widget, or false when the source is
        /// missing or has no md5. Its file-name inputs must stay the same as in
        /// ProcessVideoRotationWidgets, or the count and the cache lookups disagree.
        /// </summary>
        private static bool TryGetVideoRotateOutPath(WidgetData widget, out string outPath)
        {
            // On failure outPath is empty.
            outPath = string.Empty;
            var source = widget.OriginalDataSource;
            if (string.IsNullOrEmpty(source) || !File.Exists(source))
            {
                return false;
            }

            var md5 = Helper.FileManager.GetMD5WithFilePath(source, true);
            if (string.IsNullOrEmpty(md5))
            {
                return false;
            }

            // The angle is normalized as in ProcessVideoRotationWidgets so the file name matches.
            var angle = RotationAngleHelper.NormalizeToStep90(widget.RotationAngle);
            var postfix = Path.GetExtension(source);
            var fileName = Helper.ImageTransformStateHelper.BuildVideoRotateFileName(md5, angle, postfix);
            outPath = CommonFolderHelper.GetVideoRotatePath(md5, fileName, false);
            return !string.IsNullOrEmpty(outPath);
        }

        /// <summary>
        /// Repoints the widget at the rotated file, stores its bare file name as DataSource,
        /// refreshes FileSize and clears the angle. Later enumerations no longer pick the widget
        /// for rotation.
        /// </summary>
        private static void ApplyRotatedWidgetPath(WidgetData widget, string outPath)
        {
            widget.OriginalDataSource = outPath;
            widget.DataSource = Path.GetFileName(outPath);
            SyncWidgetFileSizeFromPath(widget);
            // Resetting the angle is what keeps the rotation filter from selecting this widget
            // again.
            widget.RotationAngle = 0;
        }

        /// <summary>
        /// Progress is derived from completed and total by
        /// VideoRotationCbbCallback.ComputeSchedule, so the cache-hit and rotation paths report the
        /// same way.
        /// </summary>
        private static void ReportRotateProgress(PublishPreprocessCallback? progressCallback, int completed, int total)
        {
            var schedule = VideoRotationCbbCallback.ComputeSchedule(completed, total);
            progressCallback?.Invoke(PublishMediaProgress.Rotating(schedule));
        }

        /// <summary>
        /// Lazily yields every VIDEO widget with a non-null source: page-level widgets first, then
        /// those inside each container. Null playlists, scenes, pages and collections are skipped
        /// instead of throwing.
        /// </summary>
        private static IEnumerable<WidgetData> EnumerateVideoWidgets(List<PlayListData> playListDatas)
        {
            foreach (var playList in playListDatas)
            {
                if (playList?.SceneItems == null) continue;
                foreach (var scene in playList.SceneItems)
                {
                    var page = scene?.Page;
                    if (page == null) continue;
                    foreach (var w in page.Widgets ?? new ObservableCollection<WidgetData>())
                    {
                        // Type is compared with the enum name as a string, matching the rest of
                        // this class.
                        if (w?.Type == WidgetType.VIDEO.ToString() && w.OriginalDataSource != null) yield return w;
                    }

                    foreach (var r in page.WidgetContainers ?? new ObservableCollection<WidgetContainerData>())
                    {
                        foreach (var w in r?.Contents?.Widgets ?? new ObservableCollection<WidgetData>())
                        {
                            if (w?.Type == WidgetType.VIDEO.ToString() && w.OriginalDataSource != null) yield return w;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Asks nCheckSplitVideoMediaInfo what size a video should have for splitting. It returns
        /// true only when the answer differs in width or height from the request; the returned info
        /// is still in the out value when the size is unchanged. Example: a 7680x2160 request
        /// answered with 3840x1080 gives true; an answer of 7680x2160 gives false with a non-null
        /// out value.
        /// </summary>
        private static bool TryGetSplitCheckTargetMediaInfo(string md5FileName, MediaInfo inputMediaInfo, out MediaInfo? targetMediaInfo)
        {
            try
            {
                // Stays null when the callback reports a nonzero code or an unparsable body.
                MediaInfo? parsedTarget = null;
                // The request is built from a copy, so setting MediaPath does not alter the
                // caller's object.
                var requestInfo = Helper.iJsonConvert.CopyObject(inputMediaInfo) ?? inputMediaInfo;
                // The native check receives the md5 file name instead of the real path.
                requestInfo.MediaPath = md5FileName;

                var request = new MediaInfoJson
                {
                    mediaInfo = requestInfo
                };
                var mediaInfoJson = Helper.iJsonConvert.SerializeObject(request);
                // parsedTarget is read right after the call, so only a result assigned by then is
                // used.
                CbbOfSpecMedia.Instance.nCheckSplitVideoMediaInfo(mediaInfoJson, (code, res) =>
                {
                    if (code != 0)
                    {
                        return;
                    }

                    var resTemp = Marshal.PtrToStringUTF8(res);
                    var mediaInfoOut = Helper.iJsonConvert.DeserializeObject<MediaInfoJson>(resTemp);
                    parsedTarget = mediaInfoOut?.mediaInfo;
                });

                targetMediaInfo = parsedTarget;
                if (targetMediaInfo == null)
                {
                    return false;
                }

                // Width and Height are compared as strings, ignoring case; a numerically equal
                // value written differently counts as different.
                return !string.Equals(requestInfo.Width, targetMediaInfo.Width, StringComparison.OrdinalIgnoreCase) ||
                       !string.Equals(requestInfo.Height, targetMediaInfo.Height, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception ex)
            {
                // Any exception is logged and reported as "no change", which callers treat as
                // nothing to transcode.
                NLogHelper.LogError(LogModuleType.PublishPrework, "VideoSplit StageB nCheckSplitVideoMediaInfo exception: " + ex.Message, ex);
                targetMediaInfo = null;
                return false;
            }
        }

        /// <summary>
        /// Sets on the widget the cache file name and the native transcode request for one target.
        /// The name is the md5 followed by height, width, byte rate, codec and FPS joined by
        /// hyphens, with every dot removed, plus a dot and the postfix. Example: md5 m, 1080, 3840,
        /// byte rate 8000000, codec C, FPS 29.97, postfix p gives m-1080x3840-8000000-C-2997.p.
        /// </summary>
        private static void PrepareWidgetTranscoding(
            WidgetData widget,
            string md5string,
            MediaInfo target)
        {
            // The dots are removed before the postfix is added, so the postfix separator is the
            // only dot left. This scheme must stay in step with AddVideoFileForWidgets for cache
            // hits to match.
            var targetMd5 = (md5string + "-" + target.Height + "x" + target.Width + "-" + target.ByteRate + "-" + target.Codec + "-" + target.FramesPerSecond)
                .Replace(".", "") + "." + target.Postfix;
            // true selects the temp output path, where the converter writes before VideoTranscode
            // moves the file to the stable path.
            var convertPath = Config.CommonFolderHelper.GetVideoConvertPath(targetMd5, true);

            // TemporiginalDataSource holds only the file name; cache checks and path lookups later
            // derive paths from it.
            widget.TemporiginalDataSource = targetMd5;
            // Doubled backslashes in the input and output paths are collapsed to single ones
            // before they go into the request.
            widget.specMediaTranscodingReJson = new SpecMediaTranscodingReJson
            {
                mediaInfo = new Brireria.Core.Program.Model.Data.MediaInfo
                {
                    Width = target.Width,
                    Height = target.Height,
                    FPS = target.FramesPerSecond,
                    Postfix = target.Postfix,
                    ByteRate = target.ByteRate,
                    Codec = target.Codec,
                    AudioCodec = target.AudioCodec,
                    IsVFR = target.IsVFR,
                    ChromaSubsampling = target.ChromaSubsampling,
                    BitDepth = target.BitDepth,
                    IsHdr = target.IsHdr,
                },
                InputFilePath = widget.OriginalDataSource.Replace("\\\\", "\\"),
                OutputFilePath = convertPath.Replace("\\\\", "\\"),
            };
        }

        /// <summary>
        /// CBB视频格式转码
        /// </summary>
        /// <param name="overSpecProgramDatas"></param>
        /// <param name="playListDatas"></param>
        public OverSpecCode VideoConvertForCBB(
            List<ProgramData> overSpecProgramDatas,
            List<PlayListData> playListDatas,
            CancellationTokenSource cancelToken,
            PublishPreprocessCallback? progressCallback)
        {
            // Non-split path: each playlist is matched to its over-spec ruling result by Uuid. Its
            // video widgets whose Uuid appears in that result's OverSpecInfos are prepared for
            // transcoding; playlists without a matching result are skipped.
            List<WidgetData> videoFileList = new List<WidgetData>();

            foreach (var playListData in playListDatas)
            {
                // The first result with a matching programUuid is used.
                var overSpecProgramData = overSpecProgramDatas.FirstOrDefault(x => x.programUuid == playListData.Uuid);
                if (overSpecProgramData != null)
                {
                    List<MediaInfo> mediaInfoList = new List<MediaInfo>();
                    // The flattened OverSpecInfos of all pages and windows are the only targets
                    // used on this path.
                    GetMediaInfosForProgramData(overSpecProgramData, ref mediaInfoList);

                    var pageDatas = playListData.SceneItems.Select(SCitem => SCitem.Page);
                    foreach (PageData pageData in pageDatas)
                    {
                        // Page-level widgets first, then container widgets, in the same order as
                        // GetMediaInfo.
                        AddVideoFileForWidgets(ref videoFileList, mediaInfoList, pageData.Widgets);
                        AddVideoFileForWidgetContainers(ref videoFileList, mediaInfoList, pageData.WidgetContainers);
                    }
                }
            }

            // Conversion, caching and the semaphore are handled by the list overload.
            return VideoConvertForCBB(videoFileList, progressCallback, cancelToken);
        }

        /// <summary>
        /// Appends every window's OverSpecInfos, in page then window order, to the given list.
        /// </summary>
        private void GetMediaInfosForProgramData(ProgramData programData, ref List<MediaInfo> mediaInfoList)
        {
            foreach (PageItem pageItem in programData.PageItems)
            {
                foreach (WindowInfo windowInfo in pageItem.PageInfo.WindowInfoList)
                {
                    mediaInfoList.AddRange(windowInfo.OverSpecInfos);
                }
            }
        }

        /// <summary>
        /// Each container's direct widgets are checked against the same target list.
        /// </summary>
        private void AddVideoFileForWidgetContainers(ref List<WidgetData> videoFileList, List<MediaInfo> mediaInfoList, ObservableCollection<WidgetContainerData> widgetContainers)
        {
            foreach (WidgetContainerData widgetContainerData in widgetContainers)
            {
                AddVideoFileForWidgets(ref videoFileList, mediaInfoList, widgetContainerData.Contents.Widgets);
            }
        }

        /// <summary>
        /// For each VIDEO widget with a target whose mediaExtend equals its Uuid, sets the cache
        /// file name and transcode request. It uses the same naming scheme as
        /// PrepareWidgetTranscoding, so both paths share cached outputs.
        /// </summary>
        private void AddVideoFileForWidgets(ref List<WidgetData> videoFileList, List<MediaInfo> mediaInfoList, ObservableCollection<WidgetData> widgets)
        {
            foreach (WidgetData widget in widgets)
            {
                if (widget.Type == WidgetType.VIDEO.ToString())
                {
                    // With more than one target for the same Uuid, the first in page and window
                    // order wins.
                    var mediaInfoFind = mediaInfoList.FirstOrDefault((Brireria.Core.Program.Overspec.DAL.MediaInfo x) => x.mediaExtend == widget.Uuid.ToString());
                    if (mediaInfoFind != null)
                    {
                        // A null md5 becomes an empty string, so the name then starts with a
                        // hyphen.
                        string FileMd5 = Helper.FileManager.GetMD5WithFilePath(widget.OriginalDataSource,false) ?? string.Empty;
                        // Same layout as PrepareWidgetTranscoding: height before width, dots
                        // removed, then a dot and the postfix.
                        string widgetName = (FileMd5 + "-" + mediaInfoFind.Height + "x" + mediaInfoFind.Width + "-" + mediaInfoFind.ByteRate + "-" + mediaInfoFind.Codec + "-" + mediaInfoFind.FramesPerSecond).Replace(".", "") + "." + mediaInfoFind.Postfix;
                        // The request output is the temp path; the stable path is used only after
                        // the move.
                        string temporiginalDataSource = Config.CommonFolderHelper.GetVideoConvertPath(widgetName, true);
                        widget.TemporiginalDataSource = widgetName;
                        widget.specMediaTranscodingReJson = new SpecMediaTranscodingReJson();
                        widget.specMediaTranscodingReJson.mediaInfo = new Brireria.Core.Program.Model.Data.MediaInfo();
                        widget.specMediaTranscodingReJson.mediaInfo.Width = mediaInfoFind.Width;
                        widget.specMediaTranscodingReJson.mediaInfo.Height = mediaInfoFind.Height;
                        widget.specMediaTranscodingReJson.mediaInfo.FPS = mediaInfoFind.FramesPerSecond;
                        widget.specMediaTranscodingReJson.mediaInfo.Postfix = mediaInfoFind.Postfix;
                        widget.specMediaTranscodingReJson.mediaInfo.AudioCodec = mediaInfoFind.AudioCodec;
                        widget.specMediaTranscodingReJson.mediaInfo.IsVFR = mediaInfoFind.IsVFR;
                        widget.specMediaTranscodingReJson.mediaInfo.ChromaSubsampling = mediaInfoFind.ChromaSubsampling;
                        widget.specMediaTranscodingReJson.mediaInfo.BitDepth = mediaInfoFind.BitDepth;
                        widget.specMediaTranscodingReJson.mediaInfo.IsHdr = mediaInfoFind.IsHdr;
                        widget.specMediaTranscodingReJson.mediaInfo.ByteRate = mediaInfoFind.ByteRate;
                        widget.specMediaTranscodingReJson.mediaInfo.Codec = mediaInfoFind.Codec;
                        widget.specMediaTranscodingReJson.InputFilePath = widget.OriginalDataSource.Replace("\\\\", "\\");
                        widget.specMediaTranscodingReJson.OutputFilePath = temporiginalDataSource.Replace("\\\\", "\\");
                        videoFileList.Add(widget);
                        continue;
                    }
                }
            }
        }

        /// <summary>
        /// CBB视频格式转码（单次转码入口）
        /// </summary>
        internal OverSpecCode VideoConvertForCBB(
            List<WidgetData> videoFileList,
            PublishPreprocessCallback? progressCallback,
            CancellationTokenSource cancelToken)
        {
            // 转码必须在所有拆分/拼装逻辑之前完成
            // 所有视频都必须先完成转码（命中缓存或调用CBB转换），拆分逻辑才能继续执行
            OverSpecCode ret = OverSpecCode.Success;
            // Collects the widgets whose converted file is not cached yet.
            List<WidgetData> videoFileListTemp = new List<WidgetData>();
            
            // 第一阶段：检查缓存命中（不进入转码信号量）
            // 必须先获取所有视频的转码输出文件路径（命中缓存或生成转码产物）
            foreach (var widgetData in videoFileList)
            {
                // On a cache hit the widget points straight at the stable cached file and no
                // semaphore is taken.
                if (FileHelper.IsExistVideoConvertFile(widgetData.TemporiginalDataSource))
                {
                    // 命中缓存，使用缓存的转码输出文件路径
                    widgetData.DataSource = widgetData.TemporiginalDataSource;
                    // false gives the stable cache path for the converted file name.
                    widgetData.OriginalDataSource = Config.CommonFolderHelper.GetVideoConvertPath(widgetData.TemporiginalDataSource, false);
                    SyncWidgetFileSizeFromPath(widgetData);

                    NLogHelper.LogInfo(LogModuleType.GLogTrackingPoint,
                        "超规格视频转码命中缓存，fileName=" + widgetData.TemporiginalDataSource + ", cachePath=" + widgetData.OriginalDataSource);
                }
                else
                {
                    // 需要转码，加入待处理列表
                    NLogHelper.LogInfo(LogModuleType.GLogTrackingPoint,
                        "超规格视频转码缓存未命中，准备转码，fileName=" + widgetData.TemporiginalDataSource + ", sourcePath=" + widgetData.OriginalDataSource);
                    // Only misses go on to the semaphore and the native converter.
                    videoFileListTemp.Add(widgetData);
                }
            }

            // 如果全部命中缓存，所有视频都已获取转码输出文件路径，可继续执行后续拆分/拼装逻辑
            if (videoFileListTemp.Count == 0)
            {
                // Everything was cached, so no wait state or progress is reported.
                return OverSpecCode.Success;
            }

            // 第二阶段：需要转码的任务，获取转码信号量（支持取消）
            var taskManager = Brireria.Core.TaskCenter.PublichTaskManager.GetInstance();
            try
            {
                // The waiting state is reported before blocking on the semaphore.
                progressCallback?.Invoke(PublishMediaProgress.WaitingTranscode());
                NLogHelper.LogDebug(LogModuleType.PublishPrework, 
                    $"VideoSplit TestCase6: Waiting for transcoding semaphore (transcode operation), " +
                    $"videoCount={videoFileListTemp.Count}");
                // 获取转码信号量，确保信号量在转码线程内持有
                taskManager.WaitForTranscodingAsync(cancelToken.Token);
                // The semaphore is held from here until one of the three release calls below.
                NLogHelper.LogDebug(LogModuleType.PublishPrework, 
                    "VideoSplit TestCase6: Acquired transcoding semaphore (transcode operation)");
                
                // The inner catches release the semaphore themselves and return. Only the normal
                // path reaches the release after the outer try.
                try
                {
                    // 执行转码操作
                    ret = VideoTranscode(videoFileListTemp, progressCallback, cancelToken);
                }
                catch (OperationCanceledException)
                {
                    // Reached when VideoTranscode's per-item cancellation check throws.
                    NLogHelper.LogDebug(LogModuleType.PublishPrework, 
                        "VideoSplit TestCase7: Transcode operation cancelled, calling nCancelMediaTranscoding");
                    NLogHelper.LogInfo(LogModuleType.GLogTrackingPoint, "超规格视频转码操作已被取消");
                    // 释放转码信号量
                    taskManager.ReleaseTranscoding();
                    NLogHelper.LogDebug(LogModuleType.PublishPrework, 
                        "VideoSplit TestCase7: Transcoding semaphore released after cancel");
                    // The semaphore was already released in this handler, so returning here does
                    // not release it twice.
                    return OverSpecCode.Error_TransCodeCancel;
                }
                catch (Exception ex)
                {
                    NLogHelper.LogError(LogModuleType.GLogTrackingPoint, "超规格视频转码异常", ex);
                    // 释放转码信号量
                    taskManager.ReleaseTranscoding();
                    // Any other exception during conversion releases the semaphore and reports a
                    // failure.
                    return OverSpecCode.Error_TransCodeFailed;
                }
            }
            catch (OperationCanceledException)
            {
                // A cancel while still waiting returns without releasing, since the semaphore was
                // not acquired.
                NLogHelper.LogDebug(LogModuleType.PublishPrework, 
                    "VideoSplit TestCase6: Transcode task cancelled while waiting for semaphore");
                return OverSpecCode.Error_TransCodeCancel;
            }

            // 释放转码信号量
            NLogHelper.LogDebug(LogModuleType.PublishPrework, 
                "VideoSplit TestCase6: Releasing transcoding semaphore (transcode operation)");
            // Normal path: released once, then VideoTranscode's result is returned, which may
            // itself be a failure or cancel code.
            taskManager.ReleaseTranscoding();
            return ret;
            
        }

        /// <summary>
        /// 视频转码
        /// </summary>
        /// <param name="videoFileList"></param>
        /// <returns></returns>
        private OverSpecCode VideoTranscode(List<WidgetData> videoFileList, PublishPreprocessCallback? progressCallback, CancellationTokenSource cancelToken)
        {
            // Converts the items in order. Each one is checked for cancellation and the cache is
            // checked again; a miss is converted through TranscodingExp and moved from temp to the
            // stable path. The first failure or cancel stops the loop, and its code is returned.
            OverSpecCode ret = OverSpecCode.Success;
            // num and schedule track overall progress in units of 100 per item.
            int num = 0;
            double schedule = 0;
            int count = 0;
            foreach (var widgetData in videoFileList)
            {
                // Throws OperationCanceledException, which the caller catches, releases the
                // semaphore for and maps to Error_TransCodeCancel.
                cancelToken.Token.ThrowIfCancellationRequested();
                count++;
                // 转码文件存在直接返回
                if (FileHelper.IsExistVideoConvertFile(widgetData.TemporiginalDataSource))
                {
                    widgetData.OriginalDataSource = Config.CommonFolderHelper.GetVideoConvertPath(widgetData.TemporiginalDataSource, false);
                    widgetData.DataSource = widgetData.TemporiginalDataSource;
                    SyncWidgetFileSizeFromPath(widgetData);
                    NLogHelper.LogInfo(LogModuleType.GLogTrackingPoint,
                        "超规格视频转码二次检查命中缓存，fileName=" + widgetData.TemporiginalDataSource + ", cachePath=" + widgetData.OriginalDataSource);
                    num = count * 100;
                    // Worked example with 3 items: the first gives 100/300 = 0.333, rounded to
                    // 0.3, so 30; the second gives 0.667, rounded to 0.7, so 70; the third gives
                    // 100.
                    schedule = Math.Round((num / (double)(videoFileList.Count * 100)), 1) * 100;
                    if (progressCallback != null) 
                    {
                        progressCallback.Invoke(PublishMediaProgress.Transcoding(schedule));
                    }


                }
                else
                {
                    // The request built by PrepareWidgetTranscoding or AddVideoFileForWidgets is
                    // sent as JSON.
                    string mediaInfoStr = Helper.iJsonConvert.SerializeObject(widgetData.specMediaTranscodingReJson);

                    // Clear stale target file if exists
                    FileHelper.TryDeleteFile(widgetData.specMediaTranscodingReJson.OutputFilePath);
                    // num and schedule are passed by value; progress updates inside TranscodingExp
                    // do not flow back into this loop.
                    ret = TranscodingExp(mediaInfoStr, num, schedule, count, videoFileList, progressCallback, cancelToken);
                    if (ret == OverSpecCode.Success) 
                    {
                        // 转码产物先写入临时输出路径，成功后再移动到正式缓存路径
                        string tempOutputPath = Config.CommonFolderHelper.GetVideoConvertPath(widgetData.TemporiginalDataSource, true);
                        string stableOutputPath = Config.CommonFolderHelper.GetVideoConvertPath(widgetData.TemporiginalDataSource, false);
                        // If the move fails it is only logged, and the loop goes on with the next
                        // item.
                        if (FileHelper.RenameFile(tempOutputPath, stableOutputPath))
                        {
                            widgetData.OriginalDataSource = stableOutputPath;
                            widgetData.DataSource = widgetData.TemporiginalDataSource;
                            SyncWidgetFileSizeFromPath(widgetData);
                            NLogHelper.LogInfo(LogModuleType.GLogTrackingPoint,
                                $"超规格视频转码产物搬运成功，fileName={widgetData.TemporiginalDataSource}, tempPath={tempOutputPath}, dstPath={stableOutputPath}");
                        }
                        else
                        {
                            NLogHelper.LogError(LogModuleType.GLogTrackingPoint,
                                $"超规格视频转码产物搬运失败，fileName={widgetData.TemporiginalDataSource}, tempPath={tempOutputPath}, tempExists={File.Exists(tempOutputPath)}, dstPath={stableOutputPath}, dstExists={File.Exists(stableOutputPath)}");
                        }
                        continue;
                    }
                    else
                    {
                        // A failure or cancel breaks out of the loop; the items after it are not
                        // attempted.
                        NLogHelper.LogError(LogModuleType.GLogTrackingPoint, "超规格视频转码失败or取消");
                        // Cancel/failure: remove temp output so next publish doesn't treat it as a cache hit
                        FileHelper.DeleteVideoConvertTempFile(widgetData.TemporiginalDataSource);
                        // ret keeps the failing code and is returned.
                        break;
                    }
                }

            }

            return ret;
        }

        /// <summary>
        /// Runs one native conversion and blocks until a callback reports completion, a bad payload
        /// or an error. Progress for item counts of N items is (counts-1)*100 plus the reported
        /// percent, over N*100. Example: N=4, counts=3, progress 50 gives 250/400 = 0.625, rounded
        /// to 0.6, so 60.
        /// </summary>
        private OverSpecCode TranscodingExp(string mediaInfoStr, int num, double schedule, int counts, List<WidgetData> videoFileListTemp, PublishPreprocessCallback? progressCallback, CancellationTokenSource cancelToken)
        {
            // Flag is set to 1 by the callback to release the wait below; nothing else sets it.
            int Flag = 0;
            OverSpecCode overSpecCode = OverSpecCode.Success;
            CbbOfSpecMedia.Instance.nSpecMediaTranscodingExp(mediaInfoStr, (code, res) =>
            {
                if (code == 0)
                {
                    string resTemp = Marshal.PtrToStringUTF8(res);
                    // A progress payload must parse as an integer; anything else fails the item.
                    if (int.TryParse(resTemp, out int progress))
                    {
                        // For counts equal to 1 both branches give the same value; the formula
                        // handles both.
                        num = counts == 1 ? progress
                            : (counts - 1) * 100 + progress;
                        schedule = Math.Round((num / (double)(videoFileListTemp.Count * 100)), 1) * 100;
                        progressCallback?.Invoke(PublishMediaProgress.Transcoding(schedule));
                        // Completion is recognized only by the exact payload "100".
                        if (resTemp == "100")
                        {
                            Flag = 1;
                        }
                    }
                    else
                    {
                        NLogHelper.LogError(LogModuleType.GLogTrackingPoint, "转换失败，无法将resTemp转换为整数 " + resTemp);
                        overSpecCode = OverSpecCode.Error_TransCodeFailed;
                        Flag = 1;
                    }
                }
                else
                {
                    NLogHelper.LogError(LogModuleType.GLogTrackingPoint, $"nSpecMediaTranscodingExp Failed code = {code}");
                    overSpecCode = OverSpecCode.Error_TransCodeFailed;
                    // Native code 772 is mapped to a cancel; every other nonzero code is a
                    // failure.
                    if (code == (int)OverSpecInterfaceErrorCode.Error_TransCodeCancel)
                    {
                        overSpecCode = OverSpecCode.Error_TransCodeCancel;
                    }
                    Flag = 1;
                }

                // While the token is cancelled, each callback asks the native side to cancel. The
                // loop ends once a callback sets Flag.
                if (cancelToken.IsCancellationRequested)
                {
                    NLogHelper.LogDebug(LogModuleType.PublishPrework,
                        "VideoSplit TestCase7: Cancellation requested in transcode callback, calling nCancelMediaTranscoding");
                    CbbOfSpecMedia.Instance.nCancelMediaTranscoding(true, static (_, _) => { });
                    NLogHelper.LogDebug(LogModuleType.PublishPrework,
                        "VideoSplit TestCase7: nCancelMediaTranscoding called for transcode operation");
                }
            });

            // This blocks until Flag is 1. The result is whatever the callbacks set before that.
            Helper.WaitForFlag.WaitForSomeFlag(1, ref Flag);

            return overSpecCode;
        }

        /// <summary>
        /// picture转码，按目标尺寸缩放图片
        /// </summary>
        /// <param name="playListDatas"></param>
        public void PicTranscodingProtocolConversion(List<PlayListData> playListDatas)
        {
            // Resizes every PICTURE widget, page-level and inside containers, to the size
            // ImageHelper picks. Each result is cached as md5 plus extension, and the widget is
            // repointed at the resized file.
            foreach (var playListData in playListDatas)
            {
                var pageDatas = playListData.SceneItems.Select(SCitem => SCitem.Page);
                foreach (PageData pageData in pageDatas)
                {
                    PicTranscodingProtocolConversionForWidgets(pageData.Widgets);
                    PicTranscodingProtocolConversionForWidgetContainers(pageData.WidgetContainers);
                }
            }
        }

        /// <summary>
        /// Each picture is handled under a lock shared by all callers working on the same source
        /// path, so concurrent publishes resize a given file one at a time. FileLocks holds the
        /// lock with a reference count so the entry can be removed once no caller uses it.
        /// </summary>
        private void PicTranscodingProtocolConversionForWidgets(ObservableCollection<WidgetData> widgetDatas)
        {
            foreach (WidgetData widget in widgetDatas)
            {
                if (widget.Type != WidgetType.PICTURE.ToString())
                {
                    continue;
                }

                // The source path is the lock key, so two widgets showing the same file share one
                // lock.
                var key = widget.OriginalDataSource;
                // 获取或添加锁，并增加引用计数
                var lockInfo = FileLocks.AddOrUpdate(key,
                    _ => (new object(), 1),
                    (_, oldValue) => (oldValue.Lock, oldValue.RefCount + 1));

                // The finally below runs whether or not PicTranscoding throws, so the reference
                // taken here is always given back.
                try
                {
                    // Only the resize runs under the lock; the reference counting is handled by
                    // ConcurrentDictionary operations outside it.
                    lock (lockInfo.Lock)
                    {
                        // Worked example: two callers on one path give a count of 2. The first to
                        // finish removes the entry holding 2 and puts it back with 1. The second
                        // removes the entry holding 1 and leaves it out.
                        PicTranscoding(widget);
                    }
                }
                finally
                {
                    // 减少引用计数，并在没有引用时移除条目
                    if (FileLocks.TryRemove(key, out var removedInfo))
                    {
                        // 如果移除时仍有其他引用，则重新添加
                        if (removedInfo.RefCount > 1)
                        {
                            // If another caller added an entry between the remove and this call,
                            // the remaining count is added to that entry's count instead of
                            // replacing it.
                            FileLocks.AddOrUpdate(key,
                                (removedInfo.Lock, removedInfo.RefCount - 1),
                                (_, existingValue) => (existingValue.Lock, existingValue.RefCount + (removedInfo.RefCount - 1)));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Container contents go through the same locked per-widget path.
        /// </summary>
        private void PicTranscodingProtocolConversionForWidgetContainers(ObservableCollection<WidgetContainerData> widgetContainerDatas)
        {
            foreach (WidgetContainerData widgetContainerData in widgetContainerDatas)
            {
                PicTranscodingProtocolConversionForWidgets(widgetContainerData.Contents.Widgets);
            }
        }


        /// <summary>
        /// Resizes one picture into the convert cache under the name md5 plus original extension,
        /// unless that file already exists. It repoints the widget when the file is present. A
        /// Size.Empty target leaves the widget untouched.
        /// </summary>
        private void PicTranscoding(WidgetData widgetData)
        {
            if (widgetData.Type == WidgetType.PICTURE.ToString())
            {
                //前提 有绝对路径
                string md5string = Helper.FileManager.GetMD5WithFilePath(widgetData.OriginalDataSource,false);
                // The extension keeps its leading dot, so the name is the md5 directly followed by
                // the extension.
                string resPostfix = Path.GetExtension(widgetData.OriginalDataSource);
                var fileName = md5string + resPostfix;//图片转码文件
                var targetImageSize = ImageHelper.GetTargetPicSize(widgetData.OriginalDataSource);
                // Size.Empty is the signal that no resize is wanted; the widget keeps its source.
                if (Size.Empty == targetImageSize)
                {
                    return;
                }
                NLogHelper.LogInfo(LogModuleType.GLogTrackingPoint, widgetData.OriginalDataSource + " 准备开始图片转码 " + fileName);
                var resPath = fileName;
                // false gives the stable path; pictures are written straight there, with no temp
                // file.
                string convertPath = string.IsNullOrEmpty(resPath) ? "" : Config.CommonFolderHelper.GetVideoConvertPath(resPath, false);
                // An existing file at the stable path is reused without resizing again.
                if (string.IsNullOrEmpty(resPath) || !FileHelper.IsExistFile(convertPath))
                {
                    NLogHelper.LogInfo(LogModuleType.GLogTrackingPoint, widgetData.OriginalDataSource + " 开始图片转码 " + convertPath);
                    ImageHelper.ResizeImage(widgetData.OriginalDataSource, convertPath, targetImageSize.Width, targetImageSize.Height);
                }
                else
                {
                    NLogHelper.LogInfo(LogModuleType.GLogTrackingPoint, widgetData.OriginalDataSource + " 图片转码缓存文件已存在 " + convertPath);
                }

                // The widget is switched only when the resized file actually exists, so a failed
                // resize leaves the widget on its source.
                if (FileHelper.IsExistFile(convertPath))
                {
                    widgetData.DataSource = resPath;
                    widgetData.OriginalDataSource = convertPath;
                    SyncWidgetFileSizeFromPath(widgetData);
                }
            }
        }

        /// <summary>
        /// The cast picks the IEnumerable overload; without it, overload resolution would choose
        /// this List overload again and recurse.
        /// </summary>
        public static void RefreshPlayListFileSizesAfterTranscoding(List<PlayListData> playListDatas)
        {
            RefreshPlayListFileSizesAfterTranscoding((IEnumerable<PlayListData>)playListDatas);
        }

        /// <summary>
        /// Recomputes each playlist's total file size after widgets were repointed at converted
        /// files.
        /// </summary>
        public static void RefreshPlayListFileSizesAfterTranscoding(IEnumerable<PlayListData> playListDatas)
        {
            foreach (var playListData in playListDatas)
            {
                playListData.UpdateOwnFileSize();
            }
        }

        /// <summary>
        /// FileSize is updated only when the current path points to an existing file; otherwise the
        /// old value is kept.
        /// </summary>
        private static void SyncWidgetFileSizeFromPath(WidgetData widgetData)
        {
            if (string.IsNullOrWhiteSpace(widgetData.OriginalDataSource) || !FileHelper.IsExistFile(widgetData.OriginalDataSource))
            {
                return;
            }

            widgetData.FileSize = Helper.FileManager.GetFileSizeByFilePath(widgetData.OriginalDataSource);
        }

        /// <summary>
        /// Uses the same md5 call with false as the transcode naming code, so names built from this
        /// value match theirs.
        /// </summary>
        private string GetFileMd5ByCache(string filePath)
        {
            string md5string = Helper.FileManager.GetMD5WithFilePath(filePath, false);
            return md5string;
        }

        /// <summary>
        /// Sync play is reported only when the device config enables it and the device itself
        /// confirms it. The device is queried only when the config flag is set.
        /// </summary>
        private bool IsSupportSync(brireria.Core.Device.Model.Device.DeviceModel deviceModel)
        {
            bool isSyncSupport = false;
            if (deviceModel.SFConfig != null)
            {
                isSyncSupport = deviceModel.SFConfig.ConfigInfo.SyncPlay;
            }
            if (isSyncSupport)
            {
                isSyncSupport = GetSyncPlay(deviceModel);
            }

            return isSyncSupport;
        }

        /// <summary>
        /// A null response, a failed response or missing data all give false.
        /// </summary>
        private bool GetSyncPlay(DeviceModel deviceModel)
        {
            var obj = new DeviceControlRepositories(deviceModel).PlayRepository?.GetSyncPlay();
            if (obj == null)
            {
                NLogHelper.LogError("GetSyncPlay return == null");
                return false;
            }
            if (!obj.IsSuccess)
            {
                NLogHelper.LogError("GetSyncPlay obj.IsSuccess == false");
                return false;
            }

            var syncplay = obj.Data;
            if (syncplay != null)
            {
                NLogHelper.LogInfo($"GetSyncPlay success syncplay.enable={syncplay.enable}");
                return syncplay.enable;
            }
            else
            {
                NLogHelper.LogError("GetSyncPlay failed");
                return false;
            }
        }

        /// <summary>
        /// Returns the device's reported play version, or "V1.0" when the device does not support
        /// the query, the response is null or unsuccessful, or it carries no data.
        /// </summary>
        private string GetPlayVersion(DeviceModel deviceModel)
        {
            //外屏Pro消息标准V1.0
            string version = "V1.0";
            // Devices without the PlayerVersion capability are not queried.
            if ( !IsSupportPlayVersion(deviceModel)) {
                NLogHelper.LogError("UnSupport PlayVersion");
                return version; 
            }
            var obj = new DeviceControlRepositories(deviceModel).PlayRepository?.GetPlayVersion();
            if (obj == null)
            {
                NLogHelper.LogError("GetPlayVersion return == null");
                return version;
            }
            if (!obj.IsSuccess)
            {
                NLogHelper.LogError("GetPlayVersion obj.IsSuccess == false");
                return version;
            }

            var playversion = obj.Data;
            if (playversion != null)
            {
                NLogHelper.LogInfo("GetPlayVersion success syncplay.enable=" + playversion.Value);
                // The device's string is returned unchanged.
                version = playversion.Value;
                return version;
            }
            else
            {
                NLogHelper.LogError("GetPlayVersion failed");
                return version;
            }
        }
        /// <summary>
        /// Null-safe on deviceModel and SFConfig; either missing means unsupported.
        /// </summary>
        private bool IsSupportPlayVersion(DeviceModel deviceModel)
        {
            bool isSyncSupport = false;
            if (deviceModel != null && deviceModel.SFConfig != null)
            {
                isSyncSupport = deviceModel.SFConfig.ConfigInfo.PlayManager.PlayerVersion;
            }

            return isSyncSupport;
        }
        /// <summary>
        /// Parse cache keyed by source path, filled by GetMediaInfoForVideo and read by later
        /// widgets with the same file. Entries are only added here.
        /// </summary>
        Dictionary<string, MediaInfo> mediaInfos { get; set; } = new Dictionary<string, MediaInfo>();
        /// <summary>
        /// Every media accepted by GetMediaInfo on this instance, in call order.
        /// BuildOriginMediaInfoIndexByWidgetUuid and the split decision read it during
        /// VideoTranscodingProtocolConversion.
        /// </summary>
        List<MediaInfo> mediaInfosTempCopy = new List<MediaInfo>();
    }
}
