/*
 * Queues publish tasks for playlists and schedules, and later turns their JSON into protocol files
 * plus media lists that a device publish repository sends out. The StartPublish overloads only
 * wrap the model as JSON in a CustomTask for PublichTaskManager. PublishSchedule and the
 * string-based PublishPlaylist deserialize that JSON, resolve the device by serial number, run
 * picture and video over-spec transcoding, and convert the data into a Planlist file. They then
 * call PublishToDevice, or PublishToJtDevice when the device supports protocol debugging. The
 * PriviewFonts overload of PublishPlaylist only builds a local preview file, copying media and
 * collecting fonts.
 */
using System.IO;
using Newtonsoft.Json;
using Brireria.Base.Log;
using Brireria.Base.Uitls;
using Brireria.Base.Utils.Helper;
using Brireria.Base.Utils.Models;
using Config;
using brireria.Core.Device;
using brireria.Core.Device.Control.Publish;
using brireria.Core.Device.Model.Device;
using brireria.Core.Device.Model.Protocol;
using brireria.Core.Device.Model.Publish;
using brireria.Core.Device.Model.Publish.Enum;
using Brireria.Core.Program.Convert;
using Brireria.Core.Program.Model.Data;
using Brireria.Core.Program.Models;
using Brireria.Core.Program.Models.Enums;
using Brireria.Core.Program.Models.JsonModel;
using Brireria.Core.Program.Models.JsonModel.AnalogClockMedia;
using Brireria.Core.Program.Overspec;
using Brireria.Core.Program.ProgramCheck;
using Brireria.Core.TaskCenter;
using Brireria.Core.Program.JtProgram;
using ResourceDictionaryManager = Brireria.Base.Utils.Helper.ResourceDictionaryManager;
using FileInfo = brireria.Core.Device.Model.Publish.FileInfo;
using OsReturnType = Brireria.Core.Program.Overspec.OverspecManager.OverSpecCode;
using System.Threading;
using Brireria.Core.Program.Publish;

namespace Brireria.Core.Program.Publish;

/// <summary>
/// Static-only helper with no fields, so calls share no state beyond the singletons they reach,
/// such as DeviceManager, PublichTaskManager and the playlist and schedule managers.
/// </summary>
public class Publish
{
    /// <summary>
    /// 发起发布任务，创建相应的发布任务，发布任务映定此方法时，再执行发布下发
    /// </summary>
    /// <param name="deviceModel"></param>
    /// <param name="dataModel"></param>
    /// <param name="batchId"></param>
    public static void StartPublish(DeviceModel deviceModel, object dataModel, string batchId = "")
    {
        // Dispatch is by runtime type; any other dataModel type falls through both checks, so no
        // task is created and nothing is logged.
        if (dataModel is PlayListData playListModel)
        {
            // The pattern variable is statically typed PlayListData, so overload resolution picks
            // the private playlist overload instead of recursing into this method.
            StartPublish(deviceModel, playListModel,batchId);
        }
        else if (dataModel is ScheduleData scheduleModel)
        {
            StartPublish(deviceModel, scheduleModel,batchId);
        }
    }
    /// <summary>
    /// 发起发布节目任务,创建发布任务，发布任务映定此方法时，再执行发布节目下发
    /// </summary>
    /// <param name="deviceModel"></param>
    /// <param name="playListModel"></param>
    /// <param name="batchId"></param>
    private static void StartPublish(DeviceModel deviceModel, PlayListData playListModel,string batchId = "")
    {
        // A fresh GUID per call means publishing the same playlist twice gives two independent
        // tasks; TaskTime uses local time and batchId defaults to an empty string.
        CustomTask playListTask = new CustomTask(null)
        {
            TaskId = Guid.NewGuid().ToString(),
            TaskType = TaskType.Program,
            TaskTime = DateTime.Now,
            DeviceSn = deviceModel.Sn,
            DeviceName = deviceModel.AliasName,
            TaskName = playListModel.Name,
            BatchId = batchId
        };
        // JtPlayListData is tested before the base type so the serializer receives the object
        // typed as the derived class; for every other playlist the base-typed call below is used.
        if (playListModel is JtPlayListData jtPlayListData)
        {
            playListTask.TaskContent = iJsonConvert.SerializeObject(jtPlayListData);
        }
        else
        {
            playListTask.TaskContent = iJsonConvert.SerializeObject(playListModel);
        }

        // Only enqueues the task; no conversion or device communication happens here, and none of
        // the work in the rest of this class runs yet.
        PublichTaskManager.GetInstance().AddTask(playListTask);
    }
    /// <summary>
    /// 发起发布配置单任务,创建发布任务，发布任务映定此方法时，再执行发布配置单下发
    /// </summary>
    /// <param name="deviceModel"></param>
    /// <param name="scheduleModel"></param>
    /// <param name="batchId"></param>
    private static void StartPublish(DeviceModel deviceModel, ScheduleData scheduleModel, string batchId = "")
    {
        // The schedule task differs from the playlist task only in TaskType.Schedule and in always
        // serializing as ScheduleData.
        CustomTask newTask = new CustomTask(null)
        {
            TaskId = Guid.NewGuid().ToString(),
            TaskType = TaskType.Schedule,
            TaskTime = DateTime.Now,
            DeviceSn = deviceModel.Sn,
            DeviceName = deviceModel.AliasName,
            TaskName = scheduleModel.Name,
            TaskContent = iJsonConvert.SerializeObject(scheduleModel),
            BatchId = batchId
        };
        // As with playlists, this only hands the task to the shared task manager for later
        // execution.
        PublichTaskManager.GetInstance().AddTask(newTask);
    }
    /// <summary>
    /// 发布配置单
    /// </summary>
    /// <param name="scheduleJson"></param>
    /// <param name="deviceSn"></param>
    /// <param name="cancelToken"></param>
    /// <param name="progressCallback"></param>
    /// <param name="requestCallback"></param>
    /// <param name="batchId"></param>
    /// <param name="playListOverrides">防抖批次在<c>scheduleJson</c>与<c>deviceSn</c>对应 sn 一致时可传入，直出转码引擎，勿再 GetDB。</param>
    /// <returns></returns>
    public static bool PublishSchedule(
        string scheduleJson,
        string deviceSn,
        CancellationTokenSource? cancelToken,
        ProgressCallback progressCallback,
        RequestCallback requestCallback,
        string batchId = null,
        IReadOnlyList<PlayListData>? playListOverrides = null)
    {

        // Newtonsoft returns null for a literal "null" document, which is handled below; malformed
        // JSON throws from DeserializeObject and is not caught in this method.
        ScheduleData scheduleModel = JsonConvert.DeserializeObject<ScheduleData>(scheduleJson);
        if (scheduleModel == null)
        {
            // Returning false here reports a hard failure to the caller, unlike the transcoding
            // failure further down, which returns true after calling requestCallback.
            NLogHelper.LogError(LogModuleType.Common, $"ScheduleData convert not success.json={scheduleJson}");
            return false;
        }

        DeviceModel deviceModel = null;
        // The lookup reports through the out parameter, so a null deviceModel afterwards is the
        // only not-found signal.
        DeviceManager.Instance.QueryDeviceModelsBySn(deviceSn, out deviceModel);
        if (deviceModel == null)
        {
            NLogHelper.LogError(LogModuleType.Common, $"{deviceSn} not exsit");
            return false;
        }

        List<PlayListData> playListDatas;

        // Only a non-null, non-empty override list takes this branch; an empty list falls through
        // to the database lookup in the else-if.
        if (playListOverrides is { Count: > 0 })
        {
            // ToList copies the list but not the playlists, so the transcoding and conversion
            // steps below act on the caller's PlayListData objects.
            playListDatas = playListOverrides.ToList();
            // 与 
            // GetPlaylistByScheduleModel 一致： 协议 / JSON 引用的关联行同时来自 Schedule2PlaylistManager（DB），并非 <c>scheduleModel.RelationList</c>。
            scheduleModel.RelationList =
                new System.Collections.ObjectModel.ObservableCollection<Schedule2Playlist>(
                    NormalSingleton<Schedule2PlaylistManager>.Instance.QueryScheduleRelationsByScheduleUuid(scheduleModel.Uuid));
            // Without relation rows the schedule cannot link its playlists, so the overrides
            // branch fails early instead of emitting a schedule with no relations.
            if (scheduleModel.RelationList.Count == 0)
            {
                NLogHelper.LogError(LogModuleType.Common, $"PublishSchedule overrides branch RelationList empty schedule={scheduleModel.Uuid}");
                return false;
            }
        }
        else if (!NormalSingleton<ScheduleListManager>.Instance.GetPlaylistByScheduleModel(scheduleModel, deviceModel, out playListDatas) || playListDatas == null)
        {
            // Both a false return and a null out list from GetPlaylistByScheduleModel end the
            // publish with false.
            NLogHelper.LogError(LogModuleType.Common, "GetPlaylistByScheduleModel empty");
            return false;
        }



        // Picture transcoding runs before video transcoding, and both work on the same
        // playListDatas list that later feeds the size sum and ToJson.
        OverspecManager overspecManager = new OverspecManager();
        overspecManager.PicTranscodingProtocolConversion(playListDatas);

        var genErr = string.Empty;
        // With a null cancelToken a new, never-cancelled source is passed, so transcoding cannot
        // be stopped from outside. On failure genErr goes to requestCallback with code -1 and the
        // method returns true instead of false.
        if (overspecManager.VideoTranscodingProtocolConversion(playListDatas,deviceModel,cancelToken ?? new CancellationTokenSource(),PublishPreprocessProgressMapper.BridgeToProgressCallback(progressCallback), out genErr) != OsReturnType.Success)
        {
            requestCallback?.Invoke(ResultData<string>.Create(-1, genErr));
            return true;
        }

        if (progressCallback is not null)
        {
            // The bridged callback reported preprocessing progress, so progress is reset to
            // Running at 0 before the transfer phase reports its own progress.
            progressCallback.Invoke(CustomTaskStatus.Running, 0);
        }

        // Sizes are refreshed only after transcoding so they describe the files actually sent. For
        // example, two playlists of 10 MB and 5 MB give a schedule FileSize of 15 MB.
        OverspecManager.RefreshPlayListFileSizesAfterTranscoding(playListDatas);
        scheduleModel.FileSize = playListDatas.Sum(p => p.GetOwnFileSize(p));
        List<DesUnit> mediaList = new List<DesUnit>();

        ConvertToJsonFile convertToJsonFile = new ConvertToJsonFile();
        BaseConvertProtocol convert = ConvertProtocolFactory.CreateProtocolConvert(ProtocolType.Normal);

        foreach (PlayListData playListModel in playListDatas)
        {
            // Point-to-point conversion runs once per playlist before ToJson; a null cancelToken
            // becomes CancellationToken.None, so this step also cannot be cancelled.
            convert.PointToPointConverter(playListModel, deviceModel,cancelToken?.Token ?? CancellationToken.None,batchId);
        }

        List<FileInfo> pageThumbnailList = new List<FileInfo>();
        // ToJson receives null for interrupt data, so no real-time update content goes into the
        // schedule protocol.
        Program.Model.Data.InterruptData? interruptData = null;         //新版暂时不需要实时更新
        string planlistFilePath = string.Empty;
        bool isAnnotate = true;      //是否是注解资源
        // ToJson fills mediaList (by ref) and pageThumbnailList as side effects, and both lists
        // are then passed to PublishToDevice; isAnnotate is always true on the schedule path.
        Planlist planlistData = convert.ToJson(scheduleModel, deviceModel, playListDatas, ref mediaList, interruptData, pageThumbnailList, isAnnotate);
        if (planlistData == null)
        {
            NLogHelper.LogError(LogModuleType.Common, "planlistData == null");
            return false;
        }
        // The directory of this file becomes the program folder that PublishToDevice uses to
        // resolve every relative protocol file name.
        planlistFilePath = convertToJsonFile.WriteConvertProtocolToFile(planlistData);

        // The schedule info carries only uuid, name, the schedule flag and the summed size;
        // duration, dimensions and publishTime keep their defaults, unlike the playlist path.
        var programInfo = new programInfoData
        {
            uuid = scheduleModel.Uuid.ToString(),
            programName = scheduleModel.Name,
            isSchedule = true,
            size = scheduleModel.FileSize
        };
        // The method's result is whatever PublishToDevice returns, which is false when any
        // referenced file is missing.
        return PublishToDevice(deviceModel, planlistFilePath, planlistData, pageThumbnailList, mediaList, programInfo, cancelToken, progressCallback, requestCallback);
    }

    /// <summary>
    /// 预览节目
    /// </summary>
    /// <param name="playListModel"></param>
    /// <param name="deviceModel"></param>
    /// <param name="priviewFonts"></param>
    /// <param name="isPreview">isPreview==true表示预览UPL第一阶段</param>
    /// <returns></returns>
    public static string PublishPlaylist(PlayListData playListModel, DeviceModel deviceModel,PriviewFonts priviewFonts, bool isPreview)
    {
        // Outside preview this aliases the caller's object, so the rule rewrites below change the
        // caller's playlist directly.
        PlayListData playDestnListModel = playListModel;
        
        if (isPreview)//预览UPL第一阶段
        {
            // Preview works on a copy so the constraint replacement does not touch the caller's
            // playlist; a failed copy ends the preview with an empty path.
            playDestnListModel = iJsonConvert.CopyObject(playListModel);
            if (playDestnListModel == null) { return "";}

            foreach (SceneData scene in playDestnListModel.SceneItems)
            {
                // 第二阶段使用 sceneData.Constraints 预览，时分秒都为0条件无效
                scene.Constraints = new List<Constraints>() { new Constraints() {
                     // The wide start and end range plus a daily cron give each scene a constraint
                     // that always matches during preview, overriding whatever scheduling the
                     // scene had.
                     StartTime = "1970-01-01T00:00:00Z+08:00",
                    EndTime = "4012-01-01T24:00:00Z+08:00",
                    Cron = new List<string>() {"0 0 0 ? * 1,2,3,4,5,6,7"}
                } };
            }
            // These three values are reassigned from the source after copying, so the copy carries
            // them regardless of what CopyObject preserves.
            playDestnListModel.IsSuperWideScreen = playListModel.IsSuperWideScreen;
            playDestnListModel.Height = playListModel.Height;
            playDestnListModel.Width = playListModel.Width;
            // Runs only on the copied model, after the constraints were replaced.
            Preview.PreviewCovert(playDestnListModel);
        }

        // Applied on both paths from the device's capability, so it overrides the value copied a
        // few lines above.
        playDestnListModel.IsSuperWideScreen = PlayListManager.Instance.IsSupportSuperWideScreen(deviceModel);
        
        
        #region 2.9.3版本前设备兼容处理
        if (playDestnListModel?.SceneItems != null)
        {
            // Any missing link in the config chain yields false, so the device is treated as one
            // that cannot play pages by duration.
            bool isSupportPageDuration = deviceModel?.SFConfig?.ConfigInfo?.PlayManager?.IsSupportPageDuration ?? false;
            NLogHelper.LogDebug(LogModuleType.Common, $"{deviceModel?.Sn} 预览发布,设备是否支持按时长播放: {isSupportPageDuration}");

            foreach (var scene in playDestnListModel.SceneItems)
            {
                if (scene?.Page == null) continue;

                // A null rule is treated as TIMES before conversion, so scenes without a rule
                // never enter the duration branch.
                string originalRule = scene.Rules ?? "TIMES";
                // The converted rule decides the duration branch; if it is still a duration rule
                // while the device lacks support, the block below forces TIMES.
                string convertedRule = DevicePlayRuleUtils.ConvertRuleForDevice(originalRule, isSupportPageDuration);
                bool isDurationRule = DevicePlayRuleUtils.IsDurationRule(convertedRule);

                NLogHelper.LogDebug(LogModuleType.Common, $"{deviceModel?.Sn} 预览 页面 {scene.Page.Name} (UUID: {scene.Uuid}) 播放规则: {originalRule} -> {convertedRule} (按时长播放: {isDurationRule})");

                // 如果规则需要转换，打印日志
                if (originalRule != convertedRule)
                {
                    NLogHelper.LogInfo(LogModuleType.Common, $"{deviceModel?.Sn} 预览 页面 {scene.Page.Name} (UUID: {scene.Uuid}) 规则已转换: {originalRule} -> {convertedRule} (设备支持按时长播放: {isSupportPageDuration})");
                    
                    // 更新页面的播放规则为转换后的规则（保持规则与页面数据一致）
                    scene.Rules = convertedRule;
                }

                // 如果转换为按时长播放，需要特殊处理
                if (isDurationRule)
                {
                    //  按时长播放逻辑  改为按次数播放时需要特殊处理

                    if (!isSupportPageDuration)
                    {
                        // 保存转换后的规则（converted 在上面已经转换为 TIMES）
                        var finalRule = scene.Rules;
                        // Preview only forces TIMES with one repeat; unlike the publish path it
                        // leaves widget durations unchanged.
                        scene.Rules = "TIMES";
                        scene.RepeatCount = 1;
                        NLogHelper.LogInfo(LogModuleType.Common, $"{deviceModel?.Sn} 预览 页面 {scene.Page.Name} (UUID: {scene.Uuid}) 播放规则已修改: {finalRule} -> TIMES，RepeatCount = 1");
                    }
                }
            }
        }
        #endregion

        // Filled by ToJson through the ref parameter with the fonts and media the preview needs.
        List<DesUnit> mediaList = new List<DesUnit>();

        ConvertToJsonFile convertToJsonFile = new ConvertToJsonFile();
        BaseConvertProtocol convert = ConvertProtocolFactory.CreateProtocolConvert(ProtocolType.Normal);

        // Preview passes null for interrupt data and thumbnails, false for the three flags, and
        // forwards isPreview as the last argument.
        Planlist planlistData = convert.ToJson(playDestnListModel, deviceModel,ref mediaList,null, null, false, false, false, isPreview);
        if (planlistData == null)
        {
            NLogHelper.LogError(LogModuleType.Common, "planlistData == null");
            return "";
        }

        // The written file path is the value this overload returns on success.
        string planlistFilePath = convertToJsonFile.WriteConvertProtocolToFile(planlistData);

        // Fonts are not copied; their name and source path go into priviewFonts, while other media
        // go to the common media folder.
        if (mediaList.Count > 0)
        {
            try
            {
                foreach (DesUnit media in mediaList)
                {
                    //"media\\p1.png"
                    if (media.Type == MediaTypeEnum.FONT.ToString())
                    {
                        // priviewFonts and its FontInfos must be non-null when fonts are present;
                        // any exception inside the loop is caught below and stops the remaining
                        // items from being processed.
                        priviewFonts.FontInfos.Add(new FontInfo()
                        {
                            FontName = media.Name,
                            FontPath = media.Url
                        });
                    }
                    else
                    {
                        // The target file name comes from media.FileName, so an existing file with
                        // that name is kept and not overwritten.
                        string copyFilePath = CommonFolderHelper.GetMediaPath(media.FileName);
                        if (!File.Exists(copyFilePath))
                        {
                            FileManager.CopyFile(media.Url, copyFilePath);
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                // Copy failures are only logged, so the method still returns the protocol path
                // even if some media did not reach the media folder.
                NLogHelper.LogError("发布核心接口异常,Media复制", ex);
            }
        }

        // An empty string means failure; any other value is the path of the written protocol file.
        return planlistFilePath;
    }
    /// <summary>
    /// 发布节目
    /// </summary>
    /// <param name="playListJson"></param>
    /// <param name="deviceSn"></param>
    /// <param name="cancelToken"></param>
    /// <param name="progressCallback"></param>
    /// <param name="requestCallback"></param>
    /// <param name="SolutionType"></param>
    /// <param name="batchId"></param>
    /// <returns></returns>
    public static bool PublishPlaylist(string playListJson, string deviceSn,CancellationTokenSource? cancelToken,  ProgressCallback progressCallback, RequestCallback requestCallback, SolutionType SolutionType = SolutionType.ROW_NUMBER,string batchId = null)
    {

        NLogHelper.LogDebug(LogModuleType.Common, $"{deviceSn} 节目发布");
        // Same guards as the schedule path: a null model or an unknown device returns false, and
        // malformed JSON throws.
        PlayListData playListModel = JsonConvert.DeserializeObject<PlayListData>(playListJson);
        if (playListModel == null)
        {
            NLogHelper.LogError(LogModuleType.Common, $"PlayListData convert not success.json={playListJson}");
            return false;
        }

        DeviceModel deviceModel = null;
        DeviceManager.Instance.QueryDeviceModelsBySn(deviceSn, out deviceModel);
        if (deviceModel == null)
        {
            NLogHelper.LogError(LogModuleType.Common, $"{deviceSn} not exsit");
            return false;
        }

        // Set before the empty check and conversion so that every later step sees the device's
        // wide-screen capability.
        playListModel.IsSuperWideScreen = PlayListManager.Instance.IsSupportSuperWideScreen(deviceModel);
        
        ConvertToJsonFile convertToJsonFile = new ConvertToJsonFile();
        BaseConvertProtocol convert = ConvertProtocolFactory.CreateProtocolConvert(ProtocolType.Normal);
        // An empty playlist is reported through requestCallback with code -1 and a localized
        // message, and the method returns true instead of false.
        if (ProgramCheckManager.GetInstance().IsPlayListEmpty(playListModel))
        {
            NLogHelper.LogDebug("playListModel is empty");
           
            requestCallback?.Invoke(ResultData<string>.Create(-1, ResourceDictionaryManager.GetResource("TaskCenter_Failed_PlaylistEmpty")));
            return true;
        }
        NLogHelper.LogDebug(LogModuleType.Common, $"{deviceSn} 节目发布,判断是否空节目完成");
        // Runs before the rule compatibility pass, so that pass sees the converted scenes; a null
        // cancelToken again maps to CancellationToken.None.
        convert.PointToPointConverter(playListModel, deviceModel, cancelToken?.Token ?? CancellationToken.None,batchId);
        NLogHelper.LogDebug(LogModuleType.Common, $"{deviceSn} 节目发布,点对点协议转换");

        #region 2.9.3版本前设备兼容处理
        if (playListModel?.SceneItems != null)
        {
            // As in preview, missing configuration counts as no page-duration support.
            bool isSupportPageDuration = deviceModel?.SFConfig?.ConfigInfo?.PlayManager?.IsSupportPageDuration ?? false;
            NLogHelper.LogDebug(LogModuleType.Common, $"{deviceSn} 节目发布,设备是否支持按时长播放: {isSupportPageDuration}");

            foreach (var scene in playListModel.SceneItems)
            {
                if (scene?.Page == null) continue;

                // Null rules default to TIMES and so reach the final else branch with no changes.
                string originalRule = scene.Rules ?? "TIMES";
                string convertedRule = DevicePlayRuleUtils.ConvertRuleForDevice(originalRule, isSupportPageDuration);
                bool isDurationRule = DevicePlayRuleUtils.IsDurationRule(convertedRule);

                NLogHelper.LogDebug(LogModuleType.Common, $"{deviceSn} 页面 {scene.Page.Name} (UUID: {scene.Uuid}) 播放规则: {originalRule} -> {convertedRule} (按时长播放: {isDurationRule})");

                // 如果规则需要转换，打印日志
                if (originalRule != convertedRule)
                {
                    NLogHelper.LogInfo(LogModuleType.Common, $"{deviceSn} 页面 {scene.Page.Name} (UUID: {scene.Uuid}) 规则已转换: {originalRule} -> {convertedRule} (设备支持按时长播放: {isSupportPageDuration})");
                    
                    // 更新页面的播放规则为转换后的规则（保持规则与页面数据一致）
                    scene.Rules = convertedRule;
                }

                // 如果转换为按时长播放，需要特殊处理
                if (isDurationRule)
                {
                    // Devices that support page duration keep the duration rule unchanged; only
                    // logging happens.
                    if (isSupportPageDuration)
                    {
                        NLogHelper.LogDebug(LogModuleType.Common, $"{deviceSn} 页面 {scene.Page.Name} (UUID: {scene.Uuid}) 新版本设备，支持按时长播放，正常下发（规则: {convertedRule}）");
                    }
                    else
                    {
                        // 按时长播放逻辑  改为按次数播放时需要特殊处理

                        NLogHelper.LogInfo(LogModuleType.Common, $"{deviceSn} 页面 {scene.Page.Name} (UUID: {scene.Uuid}) 旧版本设备，不支持按时长播放，转换为按次数播放");
                        // 保存转换后的规则（converted 在上面已经转换为 TIMES）
                        var finalRule = scene.Rules;
                        // The page is forced to play once by count, and the widget durations below
                        // are stretched so that one play still lasts the page duration.
                        scene.Rules = "TIMES";
                        scene.RepeatCount = 1;
                        NLogHelper.LogInfo(LogModuleType.Common, $"{deviceSn} 页面 {scene.Page.Name} (UUID: {scene.Uuid}) 播放规则已修改: {finalRule} -> TIMES");

                        // 处理单媒体窗口：修改媒体的播放时长为页面时长
                        if (scene.Page.WidgetContainers != null)
                        {
                            foreach (var widgetContainer in scene.Page.WidgetContainers)
                            {
                                if (widgetContainer?.Contents?.Widgets != null)
                                {
                                    int widgetCount = widgetContainer.Contents.Widgets.Count;
                                    // Only containers holding exactly one widget are changed. For
                                    // example, page Duration 30000 ms and widget Duration 10000 ms
                                    // give a widget of 30000 ms, so one TIMES play lasts 30 s.
                                    // Multi-widget containers keep their durations.
                                    if (widgetCount == 1)
                                    {
                                        // 只有一个媒体，修改其播放时长为页面时长
                                        var widget = widgetContainer.Contents.Widgets[0];
                                        if (widget != null)
                                        {
                                            // A scene without a Duration leaves the widget's
                                            // duration unchanged even in a single-widget
                                            // container.
                                            if (scene.Duration.HasValue)
                                            {
                                                var oldDuration = widget.Duration;
                                                widget.Duration = scene.Duration.Value;
                                                NLogHelper.LogInfo(LogModuleType.Common, $"{deviceSn} 页面 {scene.Page.Name} (UUID: {scene.Uuid}) 单媒体窗口 (容器UUID: {widgetContainer.Uuid}, 窗口内媒体数量: {widgetCount}) 组件 {widget.Name} (UUID: {widget.Uuid}) 播放时长已修改: {oldDuration}ms -> {scene.Duration.Value}ms (页面播放时长)");
                                            }

                                        }
                                    }
                                    else
                                    {
                                        // 数量大于1，无需处理
                                        NLogHelper.LogDebug(LogModuleType.Common, $"{deviceSn} 页面 {scene.Page.Name} (UUID: {scene.Uuid}) 多媒体窗口 (容器UUID: {widgetContainer.Uuid}, 窗口内媒体数量: {widgetCount})，跳过");
                                    }
                                }
                            }
                        }
                        else
                        {
                            NLogHelper.LogDebug(LogModuleType.Common, $"{deviceSn} 页面 {scene.Page.Name} (UUID: {scene.Uuid}) 没有组件容器");
                        }

                        // 处理直接挂载的媒体（Page.Widgets）
                        // 当前版本：直接挂载的媒体会在协议转换阶段自动转换为 WidgetContainer，这里主要是记录日志
                        if (scene.Page.Widgets != null && scene.Page.Widgets.Count > 0)
                        {
                            NLogHelper.LogDebug(LogModuleType.Common, $"{deviceSn} 页面 {scene.Page.Name} (UUID: {scene.Uuid}) 检测到直接挂载的媒体（Page.Widgets 数量: {scene.Page.Widgets.Count}），这些媒体将在协议转换阶段自动转换为 WidgetContainer，无需在此处理");
                        }
                    }
                }
                else
                {
                    NLogHelper.LogDebug(LogModuleType.Common, $"{deviceSn} 页面 {scene.Page.Name} (UUID: {scene.Uuid}) 使用按次数播放规则（TIMES），无需处理");
                }

            }
        }

        NLogHelper.LogDebug(LogModuleType.Common, $"{deviceSn} 节目发布,旧版本设备兼容处理完成");
        #endregion

        NLogHelper.LogDebug(LogModuleType.Common, $"{deviceSn} 节目发布,判断是否超带载完成");
        //段落对齐
        NLogHelper.LogDebug(LogModuleType.Common, $"{deviceSn} 节目发布,段落对其协议转换");
        //  超规格优化
        OverspecManager overspecManager = new OverspecManager();
        // The single playlist is wrapped in a new list so the list-based transcoding APIs shared
        // with the schedule path can be reused.
        overspecManager.PicTranscodingProtocolConversion(new() { playListModel });
        var genErr = string.Empty;
        // Same semantics as for schedules: a null cancelToken gives an uncancellable source, and
        // failure reports -1 with genErr and returns true.
        if (overspecManager.VideoTranscodingProtocolConversion(new() { playListModel }, deviceModel,cancelToken ?? new CancellationTokenSource(), PublishPreprocessProgressMapper.BridgeToProgressCallback(progressCallback), out genErr) != OsReturnType.Success)
        {
            requestCallback?.Invoke(ResultData<string>.Create(-1, genErr));
            return true;
        }

        if (progressCallback is not null)
        {
            progressCallback.Invoke(CustomTaskStatus.Running, 0);
        }

        // Must follow transcoding, because OwnFileSize feeds programInfo.size further down.
        OverspecManager.RefreshPlayListFileSizesAfterTranscoding(new() { playListModel });
        
        
        NLogHelper.LogDebug(LogModuleType.Common, $"{deviceSn} 节目发布,视频超规格转码协议转换");
        NLogHelper.LogDebug(LogModuleType.Common, $"{deviceSn} 节目发布,针对文件路径去重");

        List<FileInfo> pageThumbnailList = new List<FileInfo>();

        List<DesUnit> mediaList = new List<DesUnit>();
        bool isAnnotate = false;
        // A null SFConfig leaves isAnnotate false; when SFConfig is present,
        // ConfigInfo.PlayManager is read without null checks.
        if (deviceModel.SFConfig is not null)
        {
            // 节目导入(终端是否支持节目导入,如果不支持 说明就是Api接口，因为接口发送过来的数据是 实时更新的，所以是注解数据)
            if (!deviceModel.SFConfig.ConfigInfo.PlayManager.ProgramImport)
            {
                isAnnotate = true;
            }
        }
        
        // 新版先屏蔽实时更新提供更新策略
        Program.Model.Data.InterruptData? interruptData = null;         //新版暂时不需要实时更新

        // Thumbnails and media are gathered by ToJson here, with isAnnotate decided by the
        // ProgramImport check above.
        Planlist planlistData = convert.ToJson(playListModel, deviceModel, ref mediaList, interruptData, pageThumbnailList,false, isAnnotate);
        if (planlistData == null)
        {
            NLogHelper.LogError(LogModuleType.Common,  "planlistData == null");
            return false;
        }

        string planlistFilePath = convertToJsonFile.WriteConvertProtocolToFile(planlistData);
        NLogHelper.LogDebug(LogModuleType.Common, $"{deviceSn} 节目发布，生成协议文件路径：{planlistFilePath}");

        // In this branch the planlist file written above is not passed on; the device receives the
        // traffic protocol text and media list instead.
        if (deviceModel.GetIsSupportProtocolDebugging())
        {
            // Width and Height are cast to int, truncating any fractional part.
            JtProgram.JtProgram jtProgram = new JtProgram.JtProgram((int)playListModel.Width, (int)playListModel.Height);
            JtTranslatorCode  jtTranslatorCode =  jtProgram.ToTrafficModel(playListModel);
            // The Jt model is re-read from the original JSON, so its Jt fields reflect the
            // incoming text, not the rule changes made to playListModel above.
            var jtPlayListModel = JsonConvert.DeserializeObject<JtPlayListData>(playListJson);
            if (jtTranslatorCode != JtTranslatorCode.Success || jtPlayListModel == null)
            {
                NLogHelper.LogError(LogModuleType.Common, $"JtProgram.ToTrafficModel error:{jtTranslatorCode}");
                return false;
            }
            
            // This is a plain substring test on the raw JSON; any occurrence of the analog clock
            // type name adds all seven clock assets to the media list.
            if (playListJson.Contains(MediaTypeEnum.ANALOG_CLOCK.ToString()))
            {
                mediaList.AddRange(GetAnalogClockMediaList());
            }

            if (jtPlayListModel.IsPartialUpdate)
            {
                // For a partial update the partial-update ID replaces the program ID sent to the
                // device.
                jtPlayListModel.JTProgramId = jtPlayListModel.PartialUpdateID;
            }
            
            return PublishToJtDevice(deviceModel, jtPlayListModel.JTProgramId, jtProgram.ToTrafficProtocol(),jtPlayListModel.IsPartialUpdate,mediaList, cancelToken, progressCallback, requestCallback);
        }
        else
        {
            // Both values are local time, so the result is milliseconds since a local-time epoch;
            // at UTC+8 it exceeds the UTC-based Unix millisecond value by 28,800,000.
            DateTime tempTime = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Local);
            long timestamp = (long)(DateTime.Now - tempTime).TotalMilliseconds;
            // The size comes from OwnFileSize, refreshed after transcoding, and the width and
            // height are converted to int.
            var programInfo = new programInfoData
            {
                uuid = playListModel.Uuid,
                size = System.Convert.ToInt64(playListModel.OwnFileSize),
                duration = playListModel.TotalDuration,
                programName = playListModel.Name,
                width = System.Convert.ToInt32(playListModel.Width),
                height = System.Convert.ToInt32(playListModel.Height),
                publishTime = timestamp,
                isSchedule = false
            };
            NLogHelper.LogDebug(LogModuleType.Common, $"{deviceSn} 节目发布，调用发布接口");
            // SolutionType is forwarded only on this path; the schedule path relies on
            // PublishToDevice's default.
            return PublishToDevice(deviceModel, planlistFilePath, planlistData, pageThumbnailList, mediaList, programInfo, cancelToken, progressCallback, requestCallback, SolutionType);
        }
       
    }
    
    /// <summary>
    /// 获取可视化时钟素材列表
    /// </summary>
    /// <returns></returns>
    private static List<DesUnit> GetAnalogClockMediaList()
    {
        // The folder path is joined with a backslash, and each entry carries a fixed Md5 and Size,
        // so GetItemSize never reads these files from disk and PublishToJtDevice's Size check
        // passes for them.
        string folder=AnalogClock.BackgroundImgPath+"\\";
        return new()
        {
            new DesUnit { Url =  folder+ "clock01.png", Md5 = "43c99f1db285a46d33a240b4d703a00b", Size = 27227 },
            new DesUnit { Url = folder + "clock02.png", Md5 = "596fdd3764d41c4c3ae7244a17250dd9", Size = 52445 },
            new DesUnit { Url = folder + "clock03.png", Md5 = "44867b1f8b7e96134571eeee0176373c", Size = 57989 },
            new DesUnit { Url = folder + "clock04.png", Md5 = "fd4aa7f5d4878c734b4abac5d6e3f9f0", Size = 62808 },
            new DesUnit { Url = folder + "hHand.png", Md5 = "a28c1b41fcced9785921c82b60724908", Size = 2821 },
            new DesUnit { Url = folder + "mHand.png", Md5 = "a28c1b41fcced9785921c82b60724908", Size = 2821 },
            new DesUnit { Url = folder + "sHand.png", Md5 = "7a7d29f8d0a0ed44a90b0cf1e3aa2c4e", Size = 3008 }
        };
    }
    /// <summary>
    /// 发布
    /// </summary>
    /// <param name="deviceModel"></param>
    /// <param name="planlistFilePath"></param>
    /// <param name="PlanlistData"></param>
    /// <param name="pageThumbnailList"></param>
    /// <param name="mediaList"></param>
    /// <param name="programInfoData"></param>
    /// <param name="cancelToken"></param>
    /// <param name="progressCallback"></param>
    /// <param name="requestCallback"></param>
    /// <param name="SolutionType"></param>
    /// <returns></returns>
    public static bool PublishToDevice(
        DeviceModel deviceModel, 
        string planlistFilePath,
        Planlist PlanlistData,
        List<FileInfo> pageThumbnailList, 
        List<DesUnit> mediaList, 
        programInfoData programInfoData,  
        CancellationTokenSource cancelToken, ProgressCallback progressCallback, RequestCallback requestCallback,SolutionType SolutionType = SolutionType.ROW_NUMBER)
    {
        // GetDirectoryName returns null for a root path, so this guard stops before any relative
        // name is combined with it.
        string programPath = Path.GetDirectoryName(planlistFilePath);

        if (programPath == null)
        {
            NLogHelper.LogError(LogModuleType.Common, "PublishToDevice programPath == null " + planlistFilePath);
            return false;
        }
        // The order of entries below is the protocol JSON first, then config files, thumbnails,
        // then fonts and media.
        List<FileDetailInfo> fileDetailInfos = new List<FileDetailInfo>();

        if (!File.Exists(planlistFilePath))
        {
            NLogHelper.LogError(LogModuleType.Common, $"Planlist json not exsit");
            return false;
        }
        // The planlist JSON is hashed and measured from disk each time this method runs.
        fileDetailInfos.Add(new FileDetailInfo(FileType.JSON,new FileInfo(planlistFilePath,
            FileManager.GetMD5WithFilePath(planlistFilePath),
            FileHelper.GetFileSize(planlistFilePath)
        )));
        // Each DesUnit FileName is relative to the program folder; the first missing file returns
        // false and nothing is sent to the device.
        foreach (DesUnit file in PlanlistData.ScheduleConstraints)
        {
            string filePath = Path.Combine(programPath, file.FileName);
            if (!File.Exists(filePath))
            {
                NLogHelper.LogError(LogModuleType.Common, $"ScheduleConstraints json not exsit");
                return false;
            }
            fileDetailInfos.Add(new FileDetailInfo(FileType.CONFIG,new FileInfo(filePath,
                FileManager.GetMD5WithFilePath(filePath),
                FileHelper.GetFileSize(filePath)
            )));
        }
        foreach (DesUnit file in PlanlistData.PlaySolutions)
        {
            string filePath = Path.Combine(programPath, file.FileName);
            if (!File.Exists(filePath))
            {
                NLogHelper.LogError(LogModuleType.Common, $"PlaySolutions json not exsit");
                return false;
            }
            fileDetailInfos.Add(new FileDetailInfo(FileType.CONFIG,new FileInfo(filePath,
                FileManager.GetMD5WithFilePath(filePath),
                FileHelper.GetFileSize(filePath)
            )));
        }
        foreach (DesUnit file in PlanlistData.PlayRelations)
        {
            string filePath = Path.Combine(programPath, file.FileName);
            if (!File.Exists(filePath))
            {
                NLogHelper.LogError(LogModuleType.Common, $"PlayRelations json not exsit");
                return false;
            }
            fileDetailInfos.Add(new FileDetailInfo(FileType.CONFIG,new FileInfo(filePath,
                FileManager.GetMD5WithFilePath(filePath),
                FileHelper.GetFileSize(filePath)
            )));
        }
        foreach (DesUnit file in PlanlistData.Playlists)
        {
            string filePath = Path.Combine(programPath, file.FileName);
            if (!File.Exists(filePath))
            {
                NLogHelper.LogError(LogModuleType.Common, $"Playlists json not exsit");
                return false;
            }
            fileDetailInfos.Add(new FileDetailInfo(FileType.CONFIG,new FileInfo(filePath,
                FileManager.GetMD5WithFilePath(filePath),
                FileHelper.GetFileSize(filePath)
            )));
        }
        foreach (DesUnit file in PlanlistData.Audiolists)
        {
            string filePath = Path.Combine(programPath, file.FileName);
            if (!File.Exists(filePath))
            {
                NLogHelper.LogError(LogModuleType.Common, $"Audiolists json not exsit");
                return false;
            }
            // Audio list config files are added with a size of 0 instead of a measured size.
            fileDetailInfos.Add(new FileDetailInfo(FileType.CONFIG,new FileInfo(filePath,
                FileManager.GetMD5WithFilePath(filePath),
                0
            )));
        }
        // Thumbnails use their own absolute paths and the MD5, size and name already computed for
        // them, instead of hashing the file again.
        foreach (var item in pageThumbnailList)
        {
            string filePath = item.Path;
            if (!File.Exists(filePath))
            {
                NLogHelper.LogError(LogModuleType.Common, $"{filePath} json not exsit");
                return false;
            }
            fileDetailInfos.Add(new FileDetailInfo(FileType.THUMBNAIL,new FileInfo(item.Path, item.MD5, item.FileSize, item.Name)));
        }

        // mediaList内容在协议内已经去重
        foreach (var item in mediaList)
        {
            string filePath = item.Url;
            if (!File.Exists(filePath))
            {
                // The extra flag in the log shows whether the missing file lay under a video
                // conversion cache path.
                bool isVideoConvertCache = filePath.Contains("VideoConvertFile", StringComparison.OrdinalIgnoreCase);
                NLogHelper.LogError(LogModuleType.Common, $"{deviceModel.Sn} 节目发布，媒体文件不存在，type={item.Type}, md5={item.Md5}, fileName={item.FileName}, path={filePath}, isVideoConvertCache={isVideoConvertCache}");
                return false;
            }
            if (item.Type == MediaTypeEnum.FONT.ToString())
            {
                // Fonts keep their display name, while other media are renamed to Md5 plus the
                // source extension; for example, an Md5 of "abc" with Url "x.mp4" becomes
                // "abc.mp4".
                fileDetailInfos.Add(new FileDetailInfo(FileType.FONT,new FileInfo(item.Url, item.Md5, GetItemSize(item), item.Name)));
            }
            else
            {
                fileDetailInfos.Add(new FileDetailInfo(FileType.MEDIA,new FileInfo(item.Url, item.Md5, GetItemSize(item),item.Md5+Path.GetExtension(item.Url))));
            }
        }

        NLogHelper.LogDebug(LogModuleType.Common, $"{deviceModel.Sn} 节目发布，调用设备发布接口");
        
        // A repository set is built for each call from the device model; without a publish
        // repository the method returns false before any request is made.
        DeviceControlRepositories deviceControlRepositories = new DeviceControlRepositories(deviceModel);
        if(deviceControlRepositories.PublishRepository == null)
        {
            NLogHelper.LogDebug(LogModuleType.Common, $"{deviceModel.Sn} 节目发布，PublishRepository == null");
            return false;
        }

        var publishRequest = new PublishRequest(programInfoData)
        {
            SolutionType = SolutionType
        };
        // The method returns true as soon as Publish returns, without checking any result.
        deviceControlRepositories.PublishRepository?.Publish(progressCallback,requestCallback,fileDetailInfos,publishRequest,cancelToken);
        
        return true;
    }

    /// <summary>
    /// 获取素材的大小
    /// </summary>
    /// <param name="item"></param>
    /// <returns></returns>
    private static long GetItemSize(DesUnit item)
    {
        // A preset Size is used as is, even 0; only a null Size falls back to reading the length
        // from disk.
        if (item.Size is not null)
        {
            return item.Size.GetValueOrDefault();
        }

        return FileHelper.GetFileSize(item.Url);
    }

    public static bool PublishToJtDevice(
        DeviceModel deviceModel,
        int jtProgramId,
        string context,
        bool isPartiallyPublish,
        List<DesUnit> mediaList,
        CancellationTokenSource cancelToken,
        ProgressCallback progressCallback, 
        RequestCallback requestCallback)
    {
        // Unlike PublishToDevice, every media item here must have a non-null Size; otherwise an
        // error goes to requestCallback and false is returned.
        List<FileDetailInfo> fileDetailInfos = new();
        foreach (var media in mediaList)
        {
            string filePath = media.Url;
            if (!File.Exists(filePath) || media.Size == null)
            {
                NLogHelper.LogError(LogModuleType.Common, $"{filePath} json not exsit");
                requestCallback(ResultData<string>.Error(-1, ResourceDictionaryManager.GetResource("Publish_Error")));
                return false;
            }
            if (!File.Exists(filePath))
            {
                NLogHelper.LogError(LogModuleType.Common, $"{filePath} json not exsit");
                return false;
            }
            if (media.Type == MediaTypeEnum.FONT.ToString())
            {
                fileDetailInfos.Add(new FileDetailInfo(FileType.FONT,new FileInfo(media.Url, media.Md5, GetItemSize(media), media.Name)));
            }
            else
            {
                // Non-font media are sent with an empty name instead of the Md5-plus-extension
                // name used in PublishToDevice.
                fileDetailInfos.Add(new FileDetailInfo(FileType.MEDIA,new FileInfo(media.Url, media.Md5, GetItemSize(media), "")));
            }
        }
        
        DeviceControlRepositories deviceControlRepositories = new DeviceControlRepositories(deviceModel);
        // The request carries the Jt program ID, the traffic protocol text and the partial-update
        // flag, with no programInfoData.
        var publishRequest = new JtPublishRequest(jtProgramId, context, isPartiallyPublish);
        // When PublishRepository is null no publish call is made, and the method still returns
        // true.
        deviceControlRepositories.PublishRepository?.Publish(progressCallback,requestCallback,fileDetailInfos,publishRequest,cancelToken);
        return true;
    }
}
