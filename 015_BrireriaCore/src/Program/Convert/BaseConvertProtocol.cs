/*
 * Turns an edited program, or a schedule of several programs, into the protocol documents and the
 * resource file list published for a device. ToJson drives the flow: it may inject an AI watermark
 * picture window, then Convert_SceneItems walks every scene and adds media, audio, font and
 * thumbnail files to the shared mediaList. Next it builds the schedule constraints, the converted
 * playlist copies, the play solution and the relation, and ConvertPlanlist serializes each into a
 * named JSON unit with its MD5. The file names ConvertPlanlist writes must match the sources
 * ConvertPlaySolutionRelation points at, and ConvertConstraints must run before the relation is
 * built because it writes ConstraintId back into the schedule. A second region maps WPF rich text
 * to text attributes, and PointToPointConverter replaces text widgets with pre-rendered picture
 * groups when the program size equals the device size.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using Brireria.Core.Program.Helper;
using Brireria.Core.Program.Models;
using Brireria.Core.Program.Models.Enums;
using Brireria.Core.Program.Models.JsonModel;
using Brireria.Core.Program.Model.Data;
using Brireria.Core.Program.Models.JsonModel.ColorfulText;
using Brireria.Core.Program.Models.JsonModel.DataBase;
using Brireria.Core.Program.Models.JsonModel.Office;
using Brireria.Core.Program.Models.JsonModel.RichText;
using Brireria.Core.Program.Models.JsonModel.Table;
using Brireria.Base.Log;
using Brireria.Base.Uitls;
using Brireria.Base.Utils;
using Brireria.Base.Utils.Helper;
using Brireria.ProgramManager.Models.JsonModel;
using Config;
using brireria.Core.Device.Model.Device;
using brireria.Core.Device.Model.Publish;
using Brireria.Core.Program.Model;
using Brireria.Core.Program.Watermark;
using Brireria.UI.Program.Models;
using DeviceModel = brireria.Core.Device.Model.Device.DeviceModel;
using FileInfo = brireria.Core.Device.Model.Publish.FileInfo;
using TextAttribute = Brireria.Core.Program.Models.JsonModel.RichText.TextAttribute;
using Paragraph = System.Windows.Documents.Paragraph;
using Brireria.Base.Threading;

namespace Brireria.Core.Program.Convert
{
    /// <summary>
    /// 协议基类
    /// </summary>
    public abstract class BaseConvertProtocol
    {
        private const int DefaultFoldCount = 1;
        /// <summary>
        /// Renders text widgets to images for PointToPointConverter; it is set once in a
        /// constructor and never replaced.
        /// </summary>
        private readonly PointToPointImageGenerator _pointToPointImageGenerator;

        /// <summary>
        /// The parameterless path for derived classes uses the generator from
        /// PointToPointImageGenerator.CreateDefault.
        /// </summary>
        protected BaseConvertProtocol() : this(PointToPointImageGenerator.CreateDefault())
        {
        }

        /// <summary>
        /// Lets callers in the same assembly supply the image generator; null is rejected at once,
        /// so PointToPointConverter never meets a missing generator.
        /// </summary>
        internal BaseConvertProtocol(PointToPointImageGenerator pointToPointImageGenerator)
        {
            _pointToPointImageGenerator = pointToPointImageGenerator ?? throw new ArgumentNullException(nameof(pointToPointImageGenerator));
        }

        /// <summary>
        /// 节目播放协议转换
        /// </summary>
        public virtual Planlist ToJson(PlayListData PlayListModel,
            DeviceModel deviceModel, ref List<DesUnit> mediaList,
            InterruptData? insetData = null, List<FileInfo>? pageThumbnailList = null, bool isExport = false, bool isLower = false, bool isUDiskPlay = false, bool isPreview = false)
        {
            // Any exception inside the conversion is logged and turns into a null result, so
            // callers must treat null as failure instead of expecting an exception.
            try
            {
                // Without a device nothing can be sized or checked, so null comes back before the
                // program or mediaList is touched.
                if (deviceModel == null)
                {
                    return null;
                }
                // Convert_SceneItems fills this list and ConvertPlanlist copies it into
                // Planlist.Thumbnails, so a fresh list is used when the caller passes none.
                pageThumbnailList ??= new List<FileInfo>();
                List<AudioListData> audioDataList = new();
                // Id 0 makes ConvertPlanlist name this playlist playlist0.json, which is the fixed
                // PlaylistSource ConvertPlaySolutionRelation writes when there is no schedule;
                // changing either side breaks the link.
                PlayListModel.Id = 0;

                bool aiWaterMarkInjected = false;
                // Export and preview never get the overlay window. When publishing, the overlay is
                // added before Convert_SceneItems runs, so the icon file is picked up as a
                // resource with the rest of the scene.
                if (!isExport && !isPreview)
                {
                    aiWaterMarkInjected = InjectAiWatermarkOverlay(PlayListModel, deviceModel, ref mediaList);
                }

                //音频、媒体文件、缩略图转换
                Convert_SceneItems(PlayListModel.SceneItems.ToList(), ref mediaList, ref audioDataList,
                    PlayListModel.Uuid, pageThumbnailList, isLower, isExport);

                // With no schedule model the constraint document is an always-on entry named
                // schedule_constraint, or an interrupt constraint built from insetData.
                ScheduleConstraints scheduleConstraints = ConvertConstraints(null, insetData);
                // Works on a deep copy of PlayListModel: it lays out containers, folds long-screen
                // widgets and converts durations, and the copy is what gets serialized.
                PlayListData playListData = ConvertPlaylist(PlayListModel, deviceModel, isExport, isUDiskPlay, isPreview);
                // The play solution and the relation follow the same interrupt rule, so the
                // relation's TaskId equals the Id of the single solution item.
                PlaysolutionData playsolution = ConvertPlaySolution(null, insetData);
                PlaySolutionRelation playRelation = ConvertPlaySolutionRelation(null, null, insetData);

                // Each list holds one element here; ConvertPlanlist turns every element into its
                // own JSON unit.
                List<PlaySolutionRelation> playSolutionRelations = new() { playRelation };
                List<PlaysolutionData> playsolutionDatas = new() { playsolution };
                List<PlayListData> playlistDatas = new() { playListData };
                List<ScheduleConstraints> scheduleConstraintsDatas = new() { scheduleConstraints };


                // mediaList goes in by reference and becomes Planlist.Resources, so the plan and
                // the caller share that list.
                Planlist testPlanlist = ConvertPlanlist(playSolutionRelations, playsolutionDatas, playlistDatas, scheduleConstraintsDatas, audioDataList, mediaList, PlayListModel.Name, pageThumbnailList);
                // Runs after ConvertPlanlist because it writes onto the finished plan; it leaves
                // AiWaterMark untouched when the feature is off or the device is a JT device.
                SetAiWaterMarkConfig(testPlanlist, deviceModel, isExport, isPreview);
                // If an overlay picture was injected, the protocol watermark flag is switched off
                // so the mark comes only from that picture.
                if (aiWaterMarkInjected && testPlanlist?.AiWaterMark != null)
                {
                    testPlanlist.AiWaterMark.Visible = false;
                }
                return testPlanlist;
            }
            catch (Exception ex)
            {
                NLogHelper.LogError("BaseConvertProtocol.ToJson catch", ex);
            }
            // Every path inside the try returns, so this line is reached only after the catch has
            // logged an exception.
            NLogHelper.LogError("BaseConvertProtocol.ToJson error");
            return null;
        }

        /// <summary>
        /// 计划(schedule)方式协议转换（多个节目可播放）
        /// </summary>
        public virtual Planlist ToJson(ScheduleData scheduleModel,
            DeviceModel deviceModel, List<PlayListData> playListDataLists,
            ref List<DesUnit> mediaList, InterruptData? insetData = null, List<FileInfo>? pageThumbnailList = null, bool isPlay = true)
        {
            // Same error rule as the single-program overload: failures are logged and give null.
            try
            {
                // A missing schedule or an empty playlist set gives null, as there is nothing to
                // schedule.
                if (scheduleModel == null || playListDataLists == null || playListDataLists.Count == 0)
                {
                    return null;
                }
                List<AudioListData> audioDataList = new();
                pageThumbnailList ??= new List<FileInfo>();

                //AI水印置顶图片窗口注入（必须在音频/媒体转换之前，确保水印媒体被打包）
                bool aiWaterMarkInjected = false;
                // Each program is checked on its own; the |= keeps the flag true once any playlist
                // received an overlay.
                foreach (var pl in playListDataLists)
                {
                    aiWaterMarkInjected |= InjectAiWatermarkOverlay(pl, deviceModel, ref mediaList);
                }

                //音频、媒体文件、缩略图转换（含注入的水印媒体文件）
                foreach (var playListDataItem in playListDataLists)
                {
                    // All programs share one audioDataList and one mediaList, so audio group
                    // numbers run on across programs: if the first program used audioList1 and
                    // audioList2, the second program's first audio scene gets audioList3.
                    Convert_SceneItems(playListDataItem.SceneItems.ToList(), ref mediaList, ref audioDataList, playListDataItem.Uuid, pageThumbnailList, false, false);
                }

                // Must run before ConvertPlaySolutionRelation: it sorts the schedule's relations
                // by priority and writes ConstraintId onto each entry, and the relation builder
                // reads those ids.
                ScheduleConstraints scheduleConstraints = ConvertConstraints(scheduleModel, insetData, isPlay);
                // Numbers the input playlists 0, 1, 2 in list order and returns converted copies
                // carrying the same Id; a playlist that fails to convert stops the loop, so later
                // programs are missing from the result.
                List<PlayListData> playListDatas = ConvertPlaylist(playListDataLists, deviceModel);
                PlaysolutionData playsolution = ConvertPlaySolution(null, insetData);
                // Matches each schedule relation to converted playlists by Uuid and points it at
                // playlist{Id}.json, the name ConvertPlanlist gives that playlist.
                PlaySolutionRelation playRelation = ConvertPlaySolutionRelation(scheduleModel, playListDatas, insetData);

                List<PlaySolutionRelation> playSolutionRelations = new() { playRelation };
                List<PlaysolutionData> playsolutionDatas = new() { playsolution };
                List<PlayListData> playlistDatas = playListDatas;
                List<ScheduleConstraints> scheduleConstraintsDatas = new() { scheduleConstraints };

                // The plan takes the schedule's name, not the name of any single program.
                Planlist testPlanlist = ConvertPlanlist(playSolutionRelations, playsolutionDatas, playlistDatas, scheduleConstraintsDatas, audioDataList, mediaList, scheduleModel.Name, pageThumbnailList);
                // The schedule path never passes export or preview, so the protocol watermark's
                // visibility depends only on the device capability.
                SetAiWaterMarkConfig(testPlanlist, deviceModel, false);
                if (aiWaterMarkInjected && testPlanlist?.AiWaterMark != null)
                {
                    testPlanlist.AiWaterMark.Visible = false;
                }
                return testPlanlist;
            }
            catch (Exception ex)
            {
                NLogHelper.LogError("BaseConvertProtocol.ToJson ScheduleData catch", ex);
            }
            return null;
        }

        /// <summary>
        /// 协议解析
        /// </summary>
        public virtual void ToObj(string Json)
        {
            // The base version writes a log line and parses nothing.
            NLogHelper.LogInfo("BaseConvertProtocol ToObj");
        }

        #region --节目Schedule协议转换接口--
        /// <summary>
        /// 播出方案转换
        /// </summary>
        public PlaysolutionData ConvertPlaySolution(PlaysolutionData model = null, InterruptData? insetData = null)
        {
            // One full-screen layout object is shared by whichever item ends up in the solution.
            var Layout = new Layout();
            Layout.Setxyzwh("0%", "0%", "100%", "100%");

            // Default solution: one item with Id 1, which is the TaskId
            // ConvertPlaySolutionRelation uses when there is no interrupt; Target and Source are
            // fixed constants.
            var playsolutionData = new PlaysolutionData()
            {
                Version = "1.0.0",
                Source = new Source() { platform = 2, type = 1 },
                Name = "play_solution",
                Uuid = Guid.NewGuid(),
                Target = new int[] { -1 },
                PickType = "DEFAULT",
                ItemCount = 1,
                Items = new List<DesPlaySolution>()
                    {
                        new DesPlaySolution()
                        {
                             Id = 1,
                        Name = "local_net_program_task",
                        ZOrder = 1,
                        Layout = Layout,
                        }
                    }
            };
            // A model passed in is not kept; the method always returns the new solution built
            // above.
            model = playsolutionData;
            // For an interrupt the single item is swapped for one with Id 88888888 and ZOrder 888
            // that carries the interrupt's scene background color; ConvertPlaySolutionRelation
            // uses the same Id as its TaskId.
            if (insetData != null)
            {
                model.Items.Clear();
                model.Items = new List<DesPlaySolution>()
                    {
                        new DesPlaySolution()
                        {
                              Id =88888888,
                        Name = "new1",
                        ZOrder =888,
                        Layout = Layout,
                        BackgroundColor = insetData.SenceBackgroundColor
                        }
                    };
            }

            return model;
        }


        /// <summary>
        /// 节目单关系转换
        /// </summary>
        public PlaySolutionRelation ConvertPlaySolutionRelation
            (ScheduleData? scheduleData = null, List<PlayListData>? playListDataList = null, InterruptData? insetData = null)
        {
            PlaySolutionRelation? model = null;
            // TaskId must equal the Id of the play solution item, so it follows the same interrupt
            // rule as ConvertPlaySolution.
            int solutionId = 1;
            if (insetData != null)
            {
                solutionId = 88888888;
            }
            // Single-program case: one relation chaining play_solution.json,
            // schedule_constraint.json and playlist0.json with constraint and playlist ids 0, the
            // names ConvertPlanlist gives those documents.
            if (scheduleData == null)
            {
                model = new PlaySolutionRelation()
                {
                    Id = 0,
                    Name = "playSolutionRelation",
                    PlaySolutionSource = "play_solution.json",
                    Relations = new Relation[]{
                        new Relation()
                        {
                            TaskId = solutionId,
                            ScheduleConstraints = new ConstraintsRelation[]{
                                new ConstraintsRelation()
                                {
                                    ConstraintId =0,
                                    ConstraintSource = "schedule_constraint.json",
                                    PlaylistRelations = new List<PlaylistRelation>()
                                    {
                                        new PlaylistRelation()
                                        {
                                            PlaylistId = 0,
                                            PlaylistSource = "playlist0.json"
                                        }
                                    }
                                }
                            }
                        }
                    }
                };
            }
            else
            {
                // Schedule case: one Relation per RelationList entry, each holding every converted
                // playlist whose Uuid equals the entry's PlaylistUuid. A null RelationList gives
                // null Relations, and an entry with no matching playlist gets an empty
                // PlaylistRelations list.
                model = new PlaySolutionRelation()
                {
                    Id = 1,
                    Name = "playSolutionRelation",
                    PlaySolutionSource = "play_solution.json",
                    Relations = scheduleData.RelationList?.Select(s => new Relation()
                    {
                        TaskId = solutionId,
                        PlaySolutionSource = "play_solution.json",
                        ScheduleConstraints = new ConstraintsRelation[]{
                        new ConstraintsRelation()
                        {
                           // Every entry points at schedule_constraint0.json, the single document
                           // ConvertConstraints builds for a schedule; the ConstraintId written
                           // there selects the entry inside it.
                           ConstraintId =s.ConstraintId,
                           ConstraintSource = $"schedule_constraint0.json",
                           PlaylistRelations = playListDataList.Where(playlist => playlist.Uuid == s.PlaylistUuid)
                                    .Select(playlist => new PlaylistRelation()
                                    {
                                        PlaylistId = playlist.Id,
                                        PlaylistSource = $"playlist{playlist.Id}.json"
                                    }).ToList()

                        }}
                    }).ToArray()
                };
            }

            return model;
        }

        /// <summary>
        /// 节目计划转换
        /// </summary>
        public ScheduleConstraints ConvertConstraints(ScheduleData? model = null, 
            InterruptData? insetData = null, bool isPlay = true)
        {
            ScheduleConstraints? scheduleConstraint = null;
            // No schedule: a single always-on constraint with priority 1000, unless insetData
            // replaces it below.
            if (model == null)
            {
                // The default entry uses the fixed wide start and end strings found throughout
                // this file and a cron listing weekdays 1 to 7, so it is active on every day.
                scheduleConstraint = new ScheduleConstraints()
                {
                    Id = 0,
                    Name = "schedule_constraint",
                    Constraints = new List<Constraints>()
                    {
                        new Constraints()
                        {
                            Id = 0,
                            Priority = 1000,
                            Name = "schedule_item",
                            StartTime = "1970-01-01T00:00:00Z+08:00",
                            EndTime = "4012-01-01T23:59:59Z+08:00",
                            Cron = new List<string>()
                            {
                                "0 0 0 ? * 1,2,3,4,5,6,7"
                            }
                        }
                    }
                };

                // Interrupts clear the default and rebuild it by SpotsType; an unknown SpotsType
                // goes to default and leaves Constraints empty.
                if (insetData != null)
                {
                    scheduleConstraint.Constraints.Clear();
                    // PlayTime is cast to whole seconds; here the span only feeds the log lines
                    // and the TIMING end time.
                    TimeSpan playTimeSpan = new TimeSpan(0, 0, (int)insetData.PlayTime);
                    
                    // 记录插播配置信息
                    NLogHelper.LogDebug(LogModuleType.Publish, $"插播节目处理，播放时长: {insetData.PlayTime}秒（{playTimeSpan.TotalMilliseconds}毫秒），类型: {insetData.SpotsType}");
                    
                    switch (insetData.SpotsType)
                    {
                        // Immediate interrupts get the same always-on window as the default; their
                        // play length is not part of the constraint.
                        case SpotsType.IMMEDIATELY:       //立即插播
                            Constraints consArr1 = new Constraints()
                            {
                                Id = 0,
                                Priority = 1000,
                                Name = "schedule_item",
                                StartTime = "1970-01-01T00:00:00Z+08:00",
                                EndTime = "4012-01-01T23:59:59Z+08:00",
                                Cron = new List<string>()
                                {
                                    "0 0 0 ? * 1,2,3,4,5,6,7"
                                }
                            };
                            scheduleConstraint.Constraints = new List<Constraints>()
                            {
                                consArr1
                            };
                            NLogHelper.LogDebug(LogModuleType.Publish, $"立即插播设置完成，节目播放时长: {insetData.PlayTime}秒");
                            break;
                        case SpotsType.TIMING:    //定时插播
                            //开始播放时间
                            TimeSpan ts1 = new TimeSpan(0, 0, (int)insetData.StarTime);
                            // StarTime counts seconds from midnight and only its hours, minutes
                            // and seconds are used on today's date: 3600 gives 01:00:00, and a
                            // value of a day or more wraps, so 90000 also gives 01:00:00.
                            DateTime dt_start = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, ts1.Hours, ts1.Minutes, ts1.Seconds);
                            //结束时间
                            DateTime dt_end = dt_start + playTimeSpan;

                            
                            // Example: a start of 01:00:00 with PlayTime 90 ends at 01:01:30; a
                            // late evening start can push the end past midnight onto the next
                            // date.
                            NLogHelper.LogDebug(LogModuleType.Publish, $"定时插播设置，开始时间: {dt_start:HH:mm:ss}，节目播放时长: {insetData.PlayTime}秒，结束时间: {dt_end:HH:mm:ss}");
                            
                            // Start and end are formatted by ConvertDateTimeToTPlayer, so this
                            // window is bound to today instead of the open-ended strings of the
                            // other cases.
                            Constraints consArr2 = new()
                            {
                                Id = 0,
                                Priority = 1000,
                                Name = "schedule_item",
                                StartTime = ConvertDateTimeToTPlayer(dt_start),
                                EndTime = ConvertDateTimeToTPlayer(dt_end),
                                Cron = new List<string>()
                                {
                                    "0 0 0 ? * 1,2,3,4,5,6,7"
                                }
                            };
                            scheduleConstraint.Constraints = new List<Constraints>()
                            {
                                consArr2
                            };
                            break;
                        case SpotsType.DELAYED:         //延迟插播
                            // Delayed interrupts get the same always-on constraint as immediate
                            // ones.
                            Constraints consArr3 = new Constraints()
                            {
                                Id = 0,
                                Priority = 1000,
                                Name = "schedule_item",
                                StartTime = "1970-01-01T00:00:00Z+08:00",
                                EndTime = "4012-01-01T23:59:59Z+08:00",
                                Cron = new List<string>()
                                {
                                    "0 0 0 ? * 1,2,3,4,5,6,7"
                                }
                            };
                            scheduleConstraint.Constraints = new List<Constraints>()
                            {
                                consArr3
                            };
                            break;
                        default:
                            break;
                    }
                }
            }
            else
            {
                // Schedule case: ids start at 1 and are handed out in descending
                // ConstraintPriority order.
                int index = 1;
                // ToList gives a new list to sort, but the relation objects are shared, so the
                // ConstraintId written below changes scheduleModel.RelationList itself.
                var dataList = model.RelationList.ToList();
                // Descending sort: priorities 5, 9 and 7 come out as 9, 7, 5 and receive
                // ConstraintId 1, 2 and 3. List.Sort is not stable, so entries of equal priority
                // may be numbered in either order.
                dataList.Sort((x, y) => y.ConstraintPriority.CompareTo(x.ConstraintPriority));



                // The Select runs once, when ToList enumerates it, so index++ fires exactly once
                // per entry in sorted order.
                var list = dataList.Select(x =>
                {
                    x.ConstraintId = index++;
                    // With isPlay the emitted Priority is the new ConstraintId, so the
                    // highest-priority entry gets 1; otherwise the raw priority is kept. isAllDay
                    // is either true or null, and ConvertPlanlist drops nulls, so a false flag
                    // never appears in the JSON.
                    var cons = new Constraints
                    {
                        Id = x.ConstraintId,
                        Name = x.ConstraintName,
                        StartTime = x.ConstraintStartTime,
                        EndTime = x.ConstraintEndTime,
                        Priority = isPlay ? x.ConstraintId : x.ConstraintPriority,
                        Cron = new List<string> { x.ConstraintCron },
                        isAllDay = x.ConstraintIsCheckAllDay ? true : null
                    };
                    return cons;
                }).ToList();
                // The document is always named schedule_constraint0, matching the ConstraintSource
                // in ConvertPlaySolutionRelation, and takes its Id from the schedule.
                scheduleConstraint = new ScheduleConstraints()
                {
                    Id = model.Id,
                    Name = "schedule_constraint0",
                    Constraints = list
                };
            }

            return scheduleConstraint;
        }

        /// <summary>
        /// 播放列表转换
        /// 将多个节目转换为播放列表数据
        /// </summary>
        /// <param name="playListDataList">节目数据列表</param>
        /// <param name="deviceModel">设备数据</param>
        /// <returns>播放列表数据集合</returns>
        public List<PlayListData> ConvertPlaylist(List<PlayListData> playListDataList, DeviceModel deviceModel)
        {
            List<PlayListData> lists = new List<PlayListData>();
            int nIndex = 0;
            foreach (var playListData in playListDataList)
            {
                // Id is written onto the caller's object, so after this call the input playlists
                // are numbered 0, 1, 2 and ConvertPlaySolutionRelation can match them by Id.
                playListData.Id = nIndex++;
                var list = ConvertPlaylist(playListData, deviceModel);
                // A null result stops the loop with break, so the returned list holds only the
                // playlists before the failure.
                if (list == null)
                {
                    NLogHelper.LogError(LogModuleType.Publish, "ScheduleData ConvertPlaylist playListData == null", null);
                    break;
                }
                lists.Add(list);
            }

            return lists;
        }

        /// <summary>
        /// 单节目播放列表转换
        /// 将单个节目转换为播放列表数据，处理折叠显示、背景色等
        /// </summary>
        /// <param name="playListData">节目数据</param>
        /// <param name="deviceModel">设备数据</param>
        /// <param name="isExport">是否导出</param>
        /// <param name="isUDiskPlay">是否U盘播放</param>
        /// <returns>播放列表数据</returns>
        public PlayListData ConvertPlaylist(PlayListData playListData, DeviceModel deviceModel,
            bool isExport = false, bool isUDiskPlay = false, bool isPreview = false)
        {
            if (playListData == null)
            {
                return null;
            }
            // Only export snapshots the AiGenerated flags; they are written back onto the copy at
            // the end of this method.
            var aiGeneratedSnapshot = isExport ? SnapshotAiGeneratedFlags(playListData) : null;
            // isJtData is true when ProgramModel equals 1; it is read in the long-screen pass for
            // U-disk play.
            var isJtData = playListData.ProgramModel == 1;
            // Serializing and deserializing gives a deep copy of the program, which the passes
            // below rework and this method returns.
            string jsonStr = iJsonConvert.SerializeObject(playListData, Brireria.Base.Utils.Models.SerializationTypeEnum.All);

            bool isLongScreen = false;

            PlayListData? data = iJsonConvert.DeserializeObject<PlayListData>(jsonStr);
            if (data == null)
            {
                return null;
            }

            // The size and the super-wide flag are copied by hand from the source after the round
            // trip.
            data.IsSuperWideScreen = playListData.IsSuperWideScreen;
            data.Height = playListData.Height;
            data.Width = playListData.Width;
            FoldModel? tmpFM = null;

            // Long-screen detection is skipped for plain export; it runs for publishing, preview
            // and U-disk play.
            if (!isExport || isUDiskPlay)
            {
                // A program is long-screen when its width exceeds the device MaxWidth; only then
                // is tmpFM built, and every later long-screen branch relies on it being set.
                isLongScreen = IsLongScreenProgram(data, deviceModel);
                if (isLongScreen)
                {
                    tmpFM = GetLongScreenFoldModel(data, deviceModel);
                }
            }


            data.Id = playListData.Id;
            // Id ranges come from string concatenation: playlist Id 0 gives widgets from 100000
            // and containers from 200000, Id 1 gives 200000 and 300000. Both counters move up by
            // one per widget or container in the passes below.
            int widgetIndex = System.Convert.ToInt32($"{playListData.Id + 1}00000");
            int widgetContainerIndex = System.Convert.ToInt32($"{playListData.Id + 2}00000");

            // Scene ids are handed out from 0 in the second pass.
            int sceneIndex = 0;
            // First pass: flattens each page's containers, splitting fixed-row Excel containers in
            // two, then turns every container layout into percentages of the program size.
            foreach (var item in data.SceneItems)
            {
                List<WidgetContainerData> widgetContainerDatas = new List<WidgetContainerData>();
                foreach (var wcItem in item.Page.WidgetContainers)
                {
                    // The layout is the container's own object, so giving it the screen size here
                    // changes the container in place.
                    Layout layout = wcItem.Layout;
                    layout.screenWidth = data.Width;
                    layout.screenHeight = data.Height;
                    List<WidgetContainerData> containerDatas = new List<WidgetContainerData>();
                    // Each widget gets its table or text page time normalized by
                    // UpdateRemainDuration before the container is kept.
                    foreach (var widgetItem in wcItem.Contents.Widgets!)
                    {
                        if (widgetItem.Type == "OfficeControl")
                        {
                            OfficeData? officeData = widgetItem.GetMetadata<OfficeData>();
                            if (officeData == null)
                            {
                                continue;
                            }
                            // On export a fixed-row Excel document keeps its page list without the
                            // cropped header image.
                            if (isExport && officeData.OfficeType == OfficeDataType.Excel && officeData.FixedRows > 0)
                            {
                                officeData.ImagePaths = GetOfficePageImagesForExport(officeData).ToList();
                            }
                            // Publishing a fixed-row Excel widget replaces its container with the
                            // two from ConvertOffice, a header picture and a scrolling picture
                            // group. The break leaves the widget loop, so later widgets of this
                            // container are not looked at and UpdateRemainDuration is skipped for
                            // this one.
                            if (!isExport && officeData.FixedRows > 0 && officeData.OfficeType == OfficeDataType.Excel)
                            {
                                var fixedLog = LogModuleType.Publish;
                                NLogHelper.LogDebug(fixedLog,
                                    $"表格固定行: 开始转换 场景={item.Name} 页面={item.Page?.Name} 容器={wcItem.Name} " +
                                    $"Layout(x={wcItem.Layout?.x},y={wcItem.Layout?.y},w={wcItem.Layout?.width},h={wcItem.Layout?.height}) " +
                                    $"FixedRows={officeData.FixedRows} 屏幕={data.Width}x{data.Height}");
                                // ConvertOffice reads the widget's own layout, so the container's
                                // position and z-order are handed down to the widget first.
                                widgetItem.ZOrder = wcItem.ZOrder;
                                widgetItem.Layout = wcItem.Layout;
                                containerDatas.Clear();
                                var officeContainerDatas = ConvertOffice(widgetItem, (data.Width, data.Height), isLongScreen, tmpFM, isExport, ref widgetContainerIndex, ref widgetIndex);
                                var afterLog = LogModuleType.Publish;
                                NLogHelper.LogDebug(afterLog, $"表格固定行: 转换完成 容器={wcItem.Name} 拆分为 {officeContainerDatas.Count} 个WidgetContainer");
                                foreach (var item2 in officeContainerDatas)
                                {
                                    item2.PCType = 1; // 设置为自定义布局，避免 0 和 1 两种模式混用
                                    containerDatas.Add(item2);
                                }
                                break;
                            }
                        }
                        UpdateRemainDuration(widgetItem);
                    }
                    // Either the split containers or the original container, marked PCType 1, go
                    // forward, never both.
                    if (containerDatas != null && containerDatas.Count > 0)
                    {
                        widgetContainerDatas.AddRange(containerDatas);
                    }
                    else
                    {
                        wcItem.PCType = 1; // 设置为自定义布局，避免 0 和 1 两种模式混用
                        widgetContainerDatas.Add(wcItem);
                    }
                }
                // The page list is cleared and refilled from widgetContainerDatas, so split
                // containers take the place of the one they came from.
                item.Page.WidgetContainers.Clear();

                //转换窗口内数据格式
                foreach (var wctItem in widgetContainerDatas)
                {
                    Layout layout = wctItem.Layout;
                    if (layout != null)
                    {
                        // Each edge becomes a percent string of the program size: x "192" on a
                        // 1920-wide program gives 10%, and a value already in percent goes to
                        // pixels and back unchanged, so 25% stays 25%.
                        layout.Setxyzwh($"{LayoutValueToPixels(layout.x, data.Width) / data.Width * 100}%",
                            $"{LayoutValueToPixels(layout.y, data.Height) / data.Height * 100}%",
                            $"{LayoutValueToPixels(layout.width, data.Width) / data.Width * 100}%",
                            $"{LayoutValueToPixels(layout.height, data.Height) / data.Height * 100}%");
                    }
                    item.Page.WidgetContainers.Add(wctItem);
                }
            }

            // 第二遍循环：处理场景及窗口数据转换
            foreach (var item in data.SceneItems)
            {
                item.Id = sceneIndex++; //分场景，不存在id重复现象
                item.Page.Id = item.Id;
                item.Enable = true; //默认打开
                // Scene background, drawable and music are cleared. In ToJson, Convert_SceneItems
                // ran on the source program before this copy was made, so the AudioGroup it set on
                // each scene is already present here.
                item.BackgroundColor = "#00000000";
                item.BackgroundDrawable = "";
                item.BackgroundMusic = "";
                // Scenes without a rule get TIMES; an existing rule is kept.
                if (string.IsNullOrWhiteSpace(item.Rules))
                {
                    item.Rules = "TIMES";
                }
                item.Type = "PAGE";

                //容器算法
                if (isLongScreen)
                {
                    // Long screen: every page-level widget that straddles the fold line gets its
                    // own fold model with one layout piece per display strip.
                    foreach (var widgetItem in item.Page.Widgets)
                    {
                        if (IsCrossLine(tmpFM!, widgetItem))
                        {
                            ConvertToFoldWidget(tmpFM!, widgetItem);
                        }
                    }
                }

                // The loop runs over a snapshot of the container list.
                var widgetContainers = item.Page.WidgetContainers.ToList();
                foreach (var wcdItem in widgetContainers)
                {
                    // StyleForExpress keeps the chosen style. A style above 5 whose border file
                    // exists is rewritten to 102, BorderSource becomes the file's MD5 plus
                    // extension, and OriginalBorderSource keeps the disk path.
                    wcdItem.Border.StyleForExpress = wcdItem.Border.Style;
                    if (wcdItem.Border.Style > 5 && System.IO.File.Exists(wcdItem.Border.BorderSource))
                    {
                        string borderSource = wcdItem.Border.BorderSource;
                        string md5 = FileManager.GetMD5WithFilePath(wcdItem.Border.BorderSource!);
                        wcdItem.Border.Style = 102;
                        wcdItem.Border.OriginalBorderSource = borderSource;
                        wcdItem.Border.BorderSource = md5 + Path.GetExtension(wcdItem.Border.BorderSource);
                    }
                    // widgetContainerIndex moves up once per container here, continuing after any
                    // ids ConvertOffice used in the first pass.
                    var widgetContainerData = new WidgetContainerData()
                    {
                        Id = widgetContainerIndex++,
                        PickPolicy = "ORDER",
                        Name = wcdItem.Name,
                        Layout = wcdItem.Layout,
                        Enable = true,
                        ZOrder = wcdItem.ZOrder,
                        AudioGroup = wcdItem.AudioGroup,
                        Border = wcdItem.Border,
                        WCtype = wcdItem.WCtype,
                    };
                    // Rewrites each widget of wcdItem in place (id, full-size layout, default
                    // border, always-on constraint, converted metadata) and returns the next free
                    // widget id.
                    widgetIndex = ConvertContainerDataToNewContainer(playListData, wcdItem, widgetIndex, item, widgetContainerData, deviceModel, isExport);
                }
                // Page-level widgets, those not inside a container, are each wrapped in a new
                // container of their own by ConvertWidgetContainerData and added to the page.
                for (int i = 0; i < item.Page.Widgets.Count; i++)
                {
                    WidgetData? widgetItem = item.Page.Widgets[i];
                    // The layout is captured before ConvertWidgetContainerData resets the widget
                    // layout to full size, so the long-screen case below can put it on the
                    // container.
                    var layout = widgetItem.Layout;
                    UpdateRemainDuration(widgetItem);
                    var containerDate = ConvertWidgetContainerData(widgetItem, data.Width, data.Height, isLongScreen, tmpFM!, isExport, ref widgetContainerIndex, ref widgetIndex);
                    if (widgetItem.Metadata != null)
                    {
                        // Only office, table and video widgets keep OriginalDataSource; every
                        // other type loses it here.
                        switch (widgetItem.Type)
                        {
                            case "OfficeControl":
                            case "TABLE":
                            case "VIDEO": // 视频窗口需要保留OriginalDataSource以便发布时上传原始视频文件
                                break;
                            default:
                                widgetItem.OriginalDataSource = null;
                                break;
                        }
                        // Metadata is taken from the widget with the same Uuid in the caller's
                        // playListData, not from the JSON copy, and then converted;
                        // ConvertMetadata may turn an office widget into a picture group.
                        foreach (var sceneData in playListData.SceneItems)
                        {
                            foreach (var widgetData in sceneData.Page.Widgets)
                            {
                                if (widgetData.Uuid == widgetItem.Uuid)
                                {
                                    widgetItem.Metadata = widgetData.Metadata;
                                }
                            }
                        }

                        widgetItem.Metadata = ConvertMetadata(widgetItem, isExport);
                        // A widget with metadata clears the scene's Thumbpath.
                        item.Thumbpath = null;
                    }
                    // On a long screen the container keeps the widget's original layout instead of
                    // the folded one ConvertWidgetContainerData computed.
                    if (isLongScreen)
                    {
                        containerDate.Layout = layout;
                    }
                    item.Page.WidgetContainers.Add(containerDate);
                }

                // A scene without constraints gets one always-on entry before CorrectConstraints
                // normalizes the list.
                item.Constraints ??= new List<Constraints>() {
                            new Constraints()
                            {
                                StartTime = "1970-01-01T00:00:00Z+08:00",
                                EndTime = "4012-01-01T23:59:59Z+08:00",
                                Cron = new List<string>()
                                {
                                    "0 0 0 ? * 1,2,3,4,5,6,7"
                                }
                            }
                        };
                // CorrectConstraints reads the first entry, which the line above guarantees
                // exists.
                CorrectConstraints(item.Constraints);
                // Page-level widgets now live in their own containers, so the list is emptied and
                // they are emitted only once.
                item.Page.Widgets.Clear();
                if (isLongScreen)
                {
                    // Long-screen finish: each container gets a fold model whose SourceRect is its
                    // pixel rectangle on the program canvas and whose fold size comes from tmpFM;
                    // then the container is stretched to full screen unless preview keeps it.
                    foreach (var wcItem in item.Page.WidgetContainers)
                    {
                        bool isNewLayout = false;
                        // One fold model per container, shared by each widget in it that has none
                        // of its own.
                        FoldModel foldModel = new FoldModel();
                        foldModel.FoldWidth =(int)playListData.Width;
                        foldModel.FoldHeight =(int)playListData.Height;
                        
                        // 计算容器的sourceRect
                        SourceRect sourceRect = new SourceRect
                        {
                            StartX = System.Convert.ToInt32(LayoutValueToPixels(wcItem.Layout.x, foldModel.FoldWidth)),
                            StartY = System.Convert.ToInt32(LayoutValueToPixels(wcItem.Layout.y, foldModel.FoldHeight)),
                            Width = System.Convert.ToInt32(LayoutValueToPixels(wcItem.Layout.width, foldModel.FoldWidth)),
                            Height = System.Convert.ToInt32(LayoutValueToPixels(wcItem.Layout.height, foldModel.FoldHeight))
                        };
                        // Example: a container at x 2000 with width 800 on a 5760-wide program
                        // gives StartX 2000 and Width 800, in pixels.
                        foldModel.SourceRect = sourceRect;
                        foldModel.Enable = true;
                        
                        // 遍历容器中的所有Widget
                        foreach (var widgetDataItem in wcItem.Contents.Widgets)
                        {
                            // Widgets folded earlier by ConvertToFoldWidget keep their
                            // LayoutItems; only the source rectangle and fold size are
                            // overwritten.
                            if (widgetDataItem.Fold == null)
                            {
                                widgetDataItem.Fold = foldModel;
                            }
                            
                            widgetDataItem.Fold.SourceRect = sourceRect;
                            widgetDataItem.Fold.FoldWidth = tmpFM.FoldWidth;
                            widgetDataItem.Fold.FoldHeight = tmpFM.FoldHeight;
                            
                            if (widgetDataItem.Fold.LayoutItems.Count != 0)
                            {
                                isNewLayout = true;
                            }

                            // A fold with no LayoutItems is dropped again on a normal-width
                            // program, except for U-disk play.
                            if (!data.IsSuperWideScreen &&
                                widgetDataItem.Fold.LayoutItems.Count == 0 &&
                                !isUDiskPlay)
                            {
                                widgetDataItem.Fold = null;
                            }
                        }

                        // Super-wide programs, containers holding folded widgets, and U-disk play
                        // of non-JT data stretch the container to full screen and keep the widget
                        // folds set above.
                        if (data.IsSuperWideScreen || isNewLayout || (isUDiskPlay && !isJtData))
                        {
                            wcItem.Layout.Setxyzwh("0%", "0%", "100%", "100%");
                        }
                        else if(!isPreview)
                        {
                            //将FM赋值为子元素，然后子元素生成图片，容器不生成图片
                            foreach (var widgetDataItem in wcItem.Contents.Widgets)
                            {
                                // Outside preview the other containers give every widget the
                                // container's fold model again, including widgets whose fold was
                                // just dropped, before stretching the container to full screen.
                                if (widgetDataItem.Fold == null)
                                {
                                    widgetDataItem.Fold = foldModel;
                                }
                                
                                widgetDataItem.Fold.SourceRect = sourceRect;
                                widgetDataItem.Fold.FoldWidth = tmpFM.FoldWidth;
                                widgetDataItem.Fold.FoldHeight = tmpFM.FoldHeight;
                            }
                            wcItem.Layout.Setxyzwh("0%", "0%", "100%", "100%");
                        }
                        // Long-screen containers never keep a border.
                        wcItem.Border = null;
                    }
                }
            }

            // 处理播放时长转换：页面重复次数、文字窗口背景音乐时长、表格窗口每页时长的单位统一
            
            NLogHelper.LogInfo(LogModuleType.Publish, $"开始处理播放时长转换，节目UUID: {data.Uuid}，页面数量: {data.SceneItems?.Count ?? 0}");
            
            // Third pass: unit fixes on the copy just before it is returned, after page-level
            // widgets were moved into containers.
            foreach (var item in data.SceneItems)
            {
                // 场景重复次数兼容性处理：确保RepeatCount不为0，避免播放时出现异常
                if (item.RepeatCount == 0)
                {
                    item.RepeatCount = 1;
                    NLogHelper.LogDebug(LogModuleType.Publish, $"页面 {item.Page?.Name} (UUID: {item.Uuid}) 重复次数为0，已重置为1");
                }
                
                // 文字窗口背景音乐播放时长转换：处理页面直接包含的文本窗口
                foreach (var widgetItem in item.Page.Widgets)
                {
                    if (widgetItem.Type == "ARCH_TEXT")
                    {
                        if (widgetItem.Metadata is RichTextInfo richTextInfo && richTextInfo.Content?.BackgroundMusic != null)
                        {
                            long originalDuration = richTextInfo.Content.BackgroundMusic.Duration;
                            richTextInfo.Content.BackgroundMusic.Duration = richTextInfo.Content.BackgroundMusic.Duration * 1000;
                            NLogHelper.LogDebug(LogModuleType.Publish, $"窗口 {widgetItem.Name} (UUID: {widgetItem.Uuid}) 背景音乐时长转换：{originalDuration}秒 -> {richTextInfo.Content.BackgroundMusic.Duration}毫秒，窗口媒体播放时长: {widgetItem.Duration}毫秒");
                        }
                    }
                }
                

                // 文字窗口背景音乐播放时长转换：处理页面容器中的所有文本窗口
                foreach (var wcItem in item.Page.WidgetContainers)
                {
                    foreach (var widgetItem in wcItem.Contents.Widgets)
                    {
                        if (widgetItem.Type == "ARCH_TEXT")
                        {
                            object metadata = widgetItem.Metadata;
                            if (metadata is RichTextInfo richTextInfo && richTextInfo.Content?.BackgroundMusic != null)
                            {
                                long originalDuration = richTextInfo.Content.BackgroundMusic.Duration;
                                // Seconds to milliseconds: a 30-second background music track
                                // becomes 30000.
                                richTextInfo.Content.BackgroundMusic.Duration = richTextInfo.Content.BackgroundMusic.Duration * 1000;
                                NLogHelper.LogDebug(LogModuleType.Publish, $"窗口 {widgetItem.Name} (UUID: {widgetItem.Uuid}) 背景音乐时长转换：{originalDuration}秒 -> {richTextInfo.Content.BackgroundMusic.Duration}毫秒，窗口媒体播放时长: {widgetItem.Duration}毫秒");
                            }
                        }
                        
                        // 表格窗口每页时长单位转换：毫秒转换为秒
                        if (widgetItem.Type == MediaTypeEnum.TABLE.ToString())
                        {
                            // 判断窗口类型：数据表格 (DATABASE) 或 传统表格 (TABLE)
                            if (widgetItem.OriginalType == MediaTypeEnum.DATABASE.ToString())
                            {
                                // 处理数据表格窗口
                                var databaseInfo = widgetItem.GetMetadata<DataBaseInfos>();
                                // Database widgets reach this point typed TABLE because
                                // ConvertMetadata renamed them and kept DATABASE in OriginalType.
                                if (databaseInfo != null)
                                {
                                    var realMetadata = databaseInfo;
                                    
                                    if (realMetadata.Content?.DisplayStyle?.PageSwitchAttributes != null)
                                    {
                                        long originalRemainDuration = realMetadata.Content.DisplayStyle.PageSwitchAttributes.RemainDuration;

                                        // Values above 900 are read as milliseconds and rounded to
                                        // seconds, so 1600 becomes 2 while 900 or less is left as
                                        // seconds. Math.Round rounds halves to even, so 2500 gives
                                        // 2.
                                        if (realMetadata.Content.DisplayStyle.PageSwitchAttributes.RemainDuration > 900)
                                        {
                                            realMetadata.Content.DisplayStyle.PageSwitchAttributes.RemainDuration = (int)Math.Round(realMetadata.Content.DisplayStyle.PageSwitchAttributes.RemainDuration / 1000.0);
                                            NLogHelper.LogDebug(LogModuleType.Publish, $"表格窗口 {widgetItem.Name} (UUID: {widgetItem.Uuid}) 每页时长转换：{originalRemainDuration}毫秒 -> {realMetadata.Content.DisplayStyle.PageSwitchAttributes.RemainDuration}秒，窗口媒体播放时长: {widgetItem.Duration}毫秒");
                                        }
                                    }
                                }
                            }
                            else
                            {
                                // 处理传统表格窗口
                                var tableInfo = widgetItem.GetMetadata<TableInfo>();
                                if (tableInfo != null)
                                {
                                    var realMetadata = tableInfo;
                                    
                                    if (realMetadata.Content?.DisplayStyle?.PageSwitchAttributes != null)
                                    {
                                        long originalRemainDuration = realMetadata.Content.DisplayStyle.PageSwitchAttributes.RemainDuration;

                                        // The same above-900 rule for plain tables, applied to
                                        // TableInfo metadata.
                                        if (realMetadata.Content.DisplayStyle.PageSwitchAttributes.RemainDuration > 900)
                                        {
                                            realMetadata.Content.DisplayStyle.PageSwitchAttributes.RemainDuration = (int)Math.Round(realMetadata.Content.DisplayStyle.PageSwitchAttributes.RemainDuration / 1000.0);
                                            NLogHelper.LogDebug(LogModuleType.Publish, $"表格窗口 {widgetItem.Name} (UUID: {widgetItem.Uuid}) 每页时长转换：{originalRemainDuration}毫秒 -> {realMetadata.Content.DisplayStyle.PageSwitchAttributes.RemainDuration}秒，窗口媒体播放时长: {widgetItem.Duration}毫秒");
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            
            NLogHelper.LogInfo(LogModuleType.Publish, "播放时长转换处理完成");
            
            // The restore runs last so the flags survive the serialize round trip at the top of
            // the method.
            if (isExport && aiGeneratedSnapshot != null)
            {
                RestoreAiGeneratedFlags(data, aiGeneratedSnapshot);
            }
            return data;
        }

        /// <summary>
        /// Returns the page images unchanged unless it is a fixed-row Excel document with a header
        /// image; then any path whose file name is Head_cropped.png, in any letter case, is left
        /// out. The filtered result is a lazy query over ImagePaths.
        /// </summary>
        private static IEnumerable<string> GetOfficePageImagesForExport(OfficeData officeModel)
        {
            if (officeModel.OfficeType != OfficeDataType.Excel ||
                officeModel.FixedRows <= 0 ||
                string.IsNullOrWhiteSpace(officeModel.HeadImagePath))
            {
                return officeModel.ImagePaths;
            }

            return officeModel.ImagePaths.Where(path =>
                !string.Equals(Path.GetFileName(path), "Head_cropped.png", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// 场景转换处理
        /// 将单个场景中的音频、媒体文件、缩略图转换为发布可用的数据格式
        /// </summary>
        /// <param name="SceneItems"></param>
        /// <param name="duList"></param>
        /// <param name="audioDataList"></param>
        /// <param name="ProgramUuid"></param>
        /// <param name="pageThumbnailList"></param>
        /// <param name="isLower"></param>
        /// <param name="isExport"></param>
        public static void Convert_SceneItems(List<SceneData> SceneItems, ref List<DesUnit> duList,
            ref List<AudioListData> audioDataList, string ProgramUuid, List<FileInfo> pageThumbnailList,
            bool isLower = false, bool isExport = false)
        {
            // 场景重复次数兼容性处理：在下发前统一处理 RepeatCount 字段
            foreach (var sceneItem in SceneItems)
            {
                // First every widget with RepeatCount above 1 has its repeats folded into
                // Duration, on the page and inside containers; null scenes, pages and widgets are
                // skipped.
                if (sceneItem?.Page != null)
                {
                    // 1. 处理页面直接包含的widgets（普通节目）
                    if (sceneItem.Page.Widgets != null)
                    {
                        foreach (var widget in sceneItem.Page.Widgets)
                        {
                            if (widget != null)
                            {
                                if (widget.RepeatCount.HasValue)
                                {
                                    if (widget.RepeatCount.Value > 1)
                                    {
                                        // 将RepeatCount转换为Duration：重复次数 × 时长 = 总时长，然后将RepeatCount设为1
                                        long originalDuration = widget.Duration;
                                        long repeatCount = widget.RepeatCount.Value;
                                        // Example: 5000 ms with RepeatCount 3 becomes 15000 ms and
                                        // RepeatCount 1. Counts of 1, 0 or null are left alone.
                                        widget.Duration = originalDuration * repeatCount;
                                        widget.RepeatCount = 1; // 重置重复次数为1，避免收流端重复处理
                                        NLogHelper.LogDebug($"下发前兼容处理：媒体 {widget.Name} (UUID: {widget.Uuid}) 次数转换：时长 {originalDuration}ms × 次数 {repeatCount} = {widget.Duration}ms，次数已设置为1");
                                    }
                                }
                            }
                        }
                    }
                    
                    // 2. 处理WidgetContainers中的widgets
                    if (sceneItem.Page.WidgetContainers != null)
                    {
                        foreach (var wcItem in sceneItem.Page.WidgetContainers)
                        {
                            if (wcItem?.Contents?.Widgets != null)
                            {
                                foreach (var widget in wcItem.Contents.Widgets)
                                {
                                    if (widget != null)
                                    {
                                        if (widget.RepeatCount.HasValue)
                                        {
                                            if (widget.RepeatCount.Value > 1)
                                            {
                                                // 将RepeatCount转换为Duration：重复次数 × 时长 = 总时长，然后将RepeatCount设为1
                                                long originalDuration = widget.Duration;
                                                long repeatCount = widget.RepeatCount.Value;
                                                // The same folding for widgets inside containers.
                                                widget.Duration = originalDuration * repeatCount;
                                                widget.RepeatCount = 1; // 重置重复次数为1，避免收流端重复处理
                                                NLogHelper.LogDebug($"下发前兼容处理：容器内媒体 {widget.Name} (UUID: {widget.Uuid}) 次数转换：时长 {originalDuration}ms × 次数 {repeatCount} = {widget.Duration}ms，次数已设置为1");
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            
            // The placeholder picture is the fallback thumbnail for any scene with none on disk;
            // its MD5 is computed once per call.
            var tmpPlaceholderPath = CommonFolderHelper.GetStartupPath("PlaceholderPicture.png", "Images");
            var appImageMd5 = FileManager.GetMD5WithFilePath(tmpPlaceholderPath);
            var appImageMd5es = appImageMd5 + ".png";

            int aIndex = audioDataList.Count;
            foreach (var su in SceneItems)
            {
                //音频转换
                Convert_AudioListData(su, ref audioDataList, ref duList, ref aIndex, isLower);
                //文件数据转换
                Convert_Widgets(su.Page.Widgets.ToList(), ref duList);
                //窗口数据转换
                Convert_WidgetContainers(su.Page.WidgetContainers.ToList(), ref duList, isExport);


                // Thumbnail choice per scene: the file named after the scene Uuid, then the
                // scene's own Thumbnail file, then the placeholder. Whichever wins, the scene's
                // Thumbnail becomes its MD5-plus-extension file name.
                FileInfo fileInfo = new FileInfo(tmpPlaceholderPath, appImageMd5, FileManager.GetFileSizeByFilePath(tmpPlaceholderPath), appImageMd5es);
                var thumbnailPath = CommonFolderHelper.GetThumbnailPath($"{su.Uuid}.jpg", ProgramUuid);
                var srcPath = CommonFolderHelper.GetThumbnailPath(su.Thumbnail ?? "", ProgramUuid);
                if (File.Exists(thumbnailPath))
                {
                    var md5 = FileManager.GetMD5WithFilePath(thumbnailPath);
                    fileInfo = new FileInfo(thumbnailPath, md5, FileManager.GetFileSizeByFilePath(thumbnailPath), md5 + Path.GetExtension(thumbnailPath));
                }
                else if (File.Exists(srcPath))
                {
                    var md5 = FileManager.GetMD5WithFilePath(srcPath);
                    fileInfo = new FileInfo(srcPath, md5, FileManager.GetFileSizeByFilePath(srcPath), md5 + Path.GetExtension(srcPath));
                }
                su.Thumbnail = fileInfo.Name;

                // Thumbnails are de-duplicated by file name, so identical images across scenes, or
                // the shared placeholder, appear once.
                if (!pageThumbnailList.Any(x => x.Name == fileInfo.Name))
                {
                    pageThumbnailList.Add(fileInfo);
                }
            }
        }

        /// <summary>
        /// 办公类型窗口转换（表格固定行），把一个窗口拆分为2个，一个为表头图片，一个为可滚动的图片组窗口
        /// </summary>
        /// <param name="item">拆分前的WidgetData</param>
        /// <returns>拆分后的窗口集合</returns>
        private List<WidgetContainerData> ConvertOffice(
            WidgetData item,
            (double Width, double Height) dimensions,
            bool isLongScreen,
            FoldModel tempFM,
            bool isExport,
            ref int WidgetContainerIndex,
            ref int WidgetIndex
        )
        {
            // Only office widgets with OfficeData are split; anything else gives an empty list,
            // and the caller then keeps the original container.
            if (item.Type != MediaTypeEnum.OfficeControl.ToString())
            {
                return new List<WidgetContainerData>{ };
            }

            OfficeData? officeData = item.GetMetadata<OfficeData>();
            if (officeData == null)
            {
                return new List<WidgetContainerData> { };
            }
            List<WidgetContainerData> result = new List<WidgetContainerData>();

            // The copy becomes the header picture; the original item becomes the scrolling part.
            var copiedData = iJsonConvert.CopyObject(item);
            
            if (copiedData == null)
            {
                return new List<WidgetContainerData> { };
            }
            
            // The header height is the pixel height of the header image file, the second value of
            // the resolution tuple.
            int headImageHeight = ImageHelper.GetIntResolution(officeData.HeadImagePath).Item2;
            // Layout edges are turned into pixels of the program canvas; percent values scale by
            // width or height.
            double dx = LayoutValueToPixels(item.Layout.x, dimensions.Width);
            double dy = LayoutValueToPixels(item.Layout.y, dimensions.Height);
            double dw = LayoutValueToPixels(item.Layout.width, dimensions.Width);
            double dh = LayoutValueToPixels(item.Layout.height, dimensions.Height);
            // useRelativeLayout only feeds the log line below.
            bool useRelativeLayout = item.Layout.x?.Contains('%') == true
                || item.Layout.y?.Contains('%') == true
                || item.Layout.width?.Contains('%') == true
                || item.Layout.height?.Contains('%') == true;
            NLogHelper.LogDebug(LogModuleType.Publish,
                $"ConvertOffice 固定行: 屏幕={dimensions.Width}x{dimensions.Height} 原始Layout(x={item.Layout.x},y={item.Layout.y},w={item.Layout.width},h={item.Layout.height}) 含百分比={useRelativeLayout} " +
                $"换算像素(x={dx:F0},y={dy:F0},w={dw:F0},h={dh:F0}) 头图高={headImageHeight}");

            var copiedData2 = copiedData!;
            // Header widget: a PICTURE showing HeadImagePath, with DataSource set to the image MD5
            // plus extension, the same name Convert_WidgetContainers uses when it lists the header
            // file.
            copiedData2.Type = "PICTURE";
            copiedData2.OriginalDataSource = officeData.HeadImagePath;
            copiedData2.ShowPic = officeData.HeadImagePath;
            copiedData2.DataSource = FileManager.GetMD5WithFilePath(officeData.HeadImagePath) + Path.GetExtension(officeData.HeadImagePath);
            copiedData2.Layout.screenWidth= dimensions.Width;
            copiedData2.Layout.screenHeight = dimensions.Height;
            // The header keeps the widget's x, y and width in pixels, but its height is the image
            // height.
            copiedData2.Layout.Setxyzwh(dx.ToString(), dy.ToString(), dw.ToString(), headImageHeight.ToString());
            copiedData2.Metadata = null;

            // Wrapping moves both id counters passed by ref, so the header container and widget
            // take the next ids.
            var containerOffice = ConvertWidgetContainerData(copiedData2, dimensions.Width, dimensions.Height, isLongScreen, tempFM!, isExport, ref WidgetContainerIndex, ref WidgetIndex);
            result.Add(containerOffice);

            // itemCopy2 is the same object as item, not a copy, so the original widget itself is
            // reshaped into the scrolling area.
            var itemCopy2 = item;
            itemCopy2.Layout.screenWidth = dimensions.Width;
            itemCopy2.Layout.screenHeight = dimensions.Height;
            // Worked example: y 100 and height 600 with an 80-pixel header give a header rectangle
            // at y 100, height 80, and a scrolling rectangle at y 180, height 520.
            double yt = dy + headImageHeight;
            double ht = dh - headImageHeight;
            NLogHelper.LogDebug(LogModuleType.Publish,
                $"ConvertOffice 固定行: 固定区rect(x={dx:F0},y={dy:F0},w={dw:F0},h={headImageHeight}) " +
                $"可滚动区rect(x={dx:F0},y={yt:F0},w={dw:F0},h={ht:F0})");
            itemCopy2.Layout.Setxyzwh(dx.ToString(), yt.ToString(), dw.ToString(), ht.ToString());
            // ConvertWidgetContainerData resets the widget layout to full size inside its new
            // container, so ConvertMetadata below works on the already wrapped widget.
            var containerData = ConvertWidgetContainerData(itemCopy2, dimensions.Width, dimensions.Height, isLongScreen, tempFM!, isExport, ref WidgetContainerIndex, ref WidgetIndex);
            // ConvertMetadata builds the page PictureList and marks the widget PICTURE_GROUP with
            // OfficeControl in OriginalType; the next lines keep that type.
            var metadata = ConvertMetadata(itemCopy2);
            itemCopy2.Metadata = metadata;
            itemCopy2.Type = "PICTURE_GROUP";
            result.Add(containerData);
            // The result lists the header container first and the scrolling container second.
            return result;
        }


        /// <summary>
        /// 音频数据转换
        /// </summary>
        /// <param name="sceneData">场景数据</param>
        /// <param name="audioDataList">音频数据集合</param>
        /// <param name="duList">发布文件集合</param>
        /// <param name="nIndex">序号</param>
        /// <param name="isLower">是否规范</param>
        public static void Convert_AudioListData(SceneData sceneData, ref List<AudioListData> audioDataList,
            ref List<DesUnit> duList, ref int nIndex, bool isLower = false)
        {
            // Scene audio lives on the page border; a scene without it adds nothing and uses no
            // group number.
            var audioListData = sceneData.Page.Border.AudioListData;
            if (audioListData != null)
            {
                var audioList = audioListData.audioList;

                // An empty audio list returns before the counter moves.
                if (audioList.Count == 0)
                {
                    return; // 没有音频数据直接跳过
                }
                // Increments once, so the first scene with audio gets audioList1.json. The counter
                // goes on from the groups already in audioDataList, across Convert_SceneItems calls.
                nIndex = ++nIndex;
                //调用lower接口时,需要特殊处理
                if (isLower)
                {
                    // In lower mode the audio list and group name go to the first container of the
                    // page instead of the scene.
                    sceneData.Page.WidgetContainers[0].Border.AudioListData = sceneData.Page.Border.AudioListData;
                    sceneData.Page.WidgetContainers[0].AudioGroup = $"audioList{nIndex}.json";
                }
                else
                {
                    sceneData.AudioGroup = $"audioList{nIndex}.json";
                }

                // The group name, such as audioList1.json, is also written onto the AudioListData,
                // and ConvertPlanlist uses it as that unit's file name.
                audioListData.AudioGroup = $"audioList{nIndex}.json";

                foreach (AudioDetail detail in audioList)
                {
                    //源文件地址
                    var audioPath = CommonFolderHelper.GetAudioPath(detail.dataSource);
                    // Only files found in the audio folder become resources; the file name without
                    // extension is taken as the MD5.
                    if (File.Exists(audioPath))
                    {
                        var md5 = Path.GetFileNameWithoutExtension(audioPath);
                        var audioSize = FileManager.GetFileSizeByFilePath(audioPath);
                        DesUnit fileData = new DesUnit { FileName = detail.dataSource, Url = audioPath, Md5 = md5, Size = audioSize, Type = MediaTypeEnum.AUDIO.ToString() };
                        duList.Add(fileData);
                    }
                }
                // The group is added even when none of its files were found.
                audioDataList.Add(audioListData);
            }    
        }

        /// <summary>
        /// 媒体类型数据转换
        /// </summary>
        /// <param name="Widgets">媒体数据</param>
        /// <param name="duList">发布文件集合</param>
        public static void Convert_Widgets(List<WidgetData> Widgets, ref List<DesUnit> duList)
        {
            // Collects resource entries for page-level widgets; office and colorful text widgets
            // are skipped here.
            foreach (WidgetData item in Widgets)
            {
                if (item.Type == MediaTypeEnum.OfficeControl.ToString())
                {
                    continue;
                }
                else if (item.Type == MediaTypeEnum.COLORFUL_TEXT.ToString())
                {
                    continue;
                }
                else if (item.Type == MediaTypeEnum.ARCH_TEXT.ToString() || item.Type == MediaTypeEnum.PICTURE.ToString())
                {
                    // Text and picture widgets list their border audio, then fall through to the
                    // media file and audio copy steps below.
                    foreach (AudioDetail detail in item.Border.AudioListData.audioList)
                    {
                        //源文件地址
                        var audioPath = CommonFolderHelper.GetAudioPath(detail.dataSource);
                        if (File.Exists(audioPath))
                        {
                            var md5 = Path.GetFileNameWithoutExtension(audioPath);
                            var audioSize = FileManager.GetFileSizeByFilePath(audioPath);
                            DesUnit fileData = new DesUnit { FileName = detail.dataSource, Url = audioPath, Md5 = md5, Size = audioSize, Type = MediaTypeEnum.AUDIO.ToString() };
                            duList.Add(fileData);
                        }
                    }
                }
                else if (item.Type == MediaTypeEnum.VIDEO.ToString())
                {
                    // 视频切分逻辑：如果视频已经被切分，添加切分片段；否则添加原始文件
                    var segments = item.Segments;
                    // A video that has been split contributes its segments only; the original file
                    // is not listed.
                    if (segments != null && segments.Count > 0)
                    {
                        AddVideoSegmentsToDuList(item, ref duList);
                        continue;
                    }
                }

                // A widget with a local source becomes one resource; one without DataSource is
                // skipped entirely, including the border audio copy below.
                if (!string.IsNullOrWhiteSpace(item.OriginalDataSource))
                {
                    var fileData = new DesUnit();
                    if (string.IsNullOrWhiteSpace(item.DataSource))
                    {
                        continue;
                    }
                    fileData.FileName = item.DataSource;
                    // The MD5 is the DataSource up to its first dot: abc.mp4 gives abc, and a name
                    // without a dot is used whole.
                    if (item.DataSource.Contains("."))
                    {
                        fileData.Md5 = item.DataSource.Split('.')[0];
                    }
                    else
                    {
                        fileData.Md5 = item.DataSource;
                    }
                    //兼容处理1080屏幕时，md5多次后缀问题： 去掉 "For1080" 后缀
                    if (fileData.Md5 != null && fileData.Md5.EndsWith("For1080"))
                    {
                        fileData.Md5 = fileData.Md5.Replace("For1080", "");
                    }

                    fileData.FileName = item.DataSource;
                    fileData.Url = item.OriginalDataSource;
                    fileData.Type = item.Type;
                    fileData.Name = item.Name;
                    fileData.Size = GetWidgetMediaFileSize(item);
                    duList.Add(fileData);
                }

                //拷贝音频源文件到音频目录
                if (item.Border != null)
                {
                    // Border audio files are copied from their original location into the audio
                    // folder under their published name; missing originals are skipped.
                    foreach (AudioDetail detail in item.Border.AudioListData.audioList)
                    {
                        if (File.Exists(detail.originalDataSource))
                        {
                            FileManager.CopyFile(detail.originalDataSource, CommonFolderHelper.GetAudioPath(detail.dataSource));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Prefers the size of the file on disk and falls back to the stored FileSize when the path
        /// is empty or the file is missing.
        /// </summary>
        private static long? GetWidgetMediaFileSize(WidgetData widgetItem)
        {
            if (!string.IsNullOrWhiteSpace(widgetItem.OriginalDataSource) && File.Exists(widgetItem.OriginalDataSource))
            {
                return FileManager.GetFileSizeByFilePath(widgetItem.OriginalDataSource);
            }
            return widgetItem.FileSize;
        }

        /// <summary>
        /// 将视频切分后的片段添加到资源文件列表（duList）
        /// 用于发布流程，将切分后的视频片段作为独立资源进行上传
        /// </summary>
        /// <param name="widget">视频窗口数据</param>
        /// <param name="duList">资源文件列表</param>
        private static void AddVideoSegmentsToDuList(WidgetData widget, ref List<DesUnit> duList)
        {
            // Each named segment becomes a resource pointing into the split-video folder, with the
            // segment name without extension as MD5; a missing file is still listed, with size 0.
            int addedCount = 0;
            foreach (var segment in widget.Segments ?? new List<VideoSegment>())
            {
                if (string.IsNullOrWhiteSpace(segment.Name)) continue;
                
                string splitPath = CommonFolderHelper.GetVideoSplitPath(segment.Name);
                long fileSize = File.Exists(splitPath) ? FileManager.GetFileSizeByFilePath(splitPath) : 0L;
                
                duList.Add(new DesUnit
                {
                    FileName = segment.Name,
                    Url = splitPath,
                    Md5 = Path.GetFileNameWithoutExtension(segment.Name),
                    Size = fileSize,
                    Type = widget.Type,
                    Name = widget.Name
                });
                addedCount++;
            }
            
            var log = LogModuleType.VideoSplitCascadeTestCase10;
            NLogHelper.LogDebug(log,
                $"VideoSplit TestCase10: Split media files added to duList for publish, " +
                $"widgetUuid={widget.Uuid}, addedCount={addedCount}, totalSegments={widget.Segments?.Count ?? 0}");
        }

        /// <summary>
        /// 媒体容器数据转换
        /// </summary>
        /// <param name="WidgetContainers">媒体容器数据</param>
        /// <param name="duList">发布文件集合</param>
        public static void Convert_WidgetContainers(List<WidgetContainerData> WidgetContainers, ref List<DesUnit> duList, bool isExport = false)
        {
            // Container ids restart at 1000 on every call, so each scene numbers its containers
            // 1000, 1001 and so on.
            var nIndex = 1000;
            foreach (WidgetContainerData item in WidgetContainers)
            {
                item.Id = nIndex++;
                //生成音频编排文件（源文件已被合并）
                foreach (AudioDetail detail in item?.Border?.AudioListData.audioList)
                {
                    //源文件地址
                    var audioPath = CommonFolderHelper.GetAudioPath(detail.dataSource);
                    // Audio already in the audio folder is listed as an AUDIO resource named after
                    // its data source.
                    if (File.Exists(audioPath))
                    {
                        //拷贝到发布目录
                        FileManager.CopyFile(audioPath, CommonFolderHelper.GetAudioPath(detail.dataSource));

                        var md5 = Path.GetFileNameWithoutExtension(audioPath);
                        var audioSize = FileManager.GetFileSizeByFilePath(audioPath);
                        DesUnit fileData = new DesUnit { FileName = detail.dataSource, Url = audioPath, Md5 = md5, Size = audioSize, Type = MediaTypeEnum.AUDIO.ToString() };
                        duList.Add(fileData);
                    }
                }
                //如果是图片
                if (item.Border != null)
                {
                    // A border file that exists is copied under its MD5 name through GetAudioPath
                    // and listed as a PICTURE resource.
                    var borderSource = item.Border.BorderSource;
                    if (File.Exists(borderSource))
                    {
                        var fileInfo = new System.IO.FileInfo(borderSource);
                        var md5 = FileManager.GetMD5WithFilePath(borderSource);
                        FileManager.CopyFile(borderSource, CommonFolderHelper.GetAudioPath(md5 + Path.GetExtension(borderSource)));

                        DesUnit fileData = new DesUnit { FileName = md5 + Path.GetExtension(borderSource), Url = borderSource, Md5 = md5, Size = fileInfo.Length, Type = MediaTypeEnum.PICTURE.ToString() };
                        duList.Add(fileData);
                    }
                }
                //窗口内特殊类型媒体处理,如office, 富文本，炫彩字
                List<string> usedFonts = new List<string>();
                // Special widget types add their derived files; the fonts found across all widgets
                // of this container are listed once at the end.
                foreach (WidgetData wm in item.Contents.Widgets)
                {
                    if (wm.Type == MediaTypeEnum.OfficeControl.ToString())
                    {
                        OfficeData? officeData = wm.GetMetadata<OfficeData>();
                        if (officeData == null)
                        {
                            NLogHelper.LogError(LogModuleType.Publish, "GetMetadata == null", null);
                            continue;
                        }
                        // Export also ships the office document itself, with DataSource placed in
                        // the MD5 field.
                        if (isExport)
                        {
                            duList.Add(new DesUnit
                            {
                                FileName = wm.Name,
                                Url = wm.OriginalDataSource,
                                Md5 = wm.DataSource,
                                Size = wm.FileSize,
                                Type = MediaTypeEnum.OfficeControl.ToString()
                            });
                        }
                        // The header image is listed under its disk MD5, the same name
                        // ConvertOffice puts into the header widget's DataSource.
                        if (File.Exists(officeData.HeadImagePath))
                        {
                            // 统一使用磁盘 MD5+扩展名 作为文件名（与 DataSource 一致）
                            var md5 = FileManager.GetMD5WithFilePath(officeData.HeadImagePath);
                            var fileName = md5 + Path.GetExtension(officeData.HeadImagePath);
                            var fileSize = FileManager.GetFileSizeByFilePath(officeData.HeadImagePath);
                            duList.Add(new DesUnit { FileName = fileName, Url = officeData.HeadImagePath, Md5 = md5, Size = fileSize, Type = MediaTypeEnum.PICTURE.ToString() });
                        }

                        // Page images use the same MD5 naming when publishing; export leaves out
                        // the cropped header and keeps each file's own name.
                        foreach (var imgPath in isExport ? GetOfficePageImagesForExport(officeData) : officeData.ImagePaths)
                        {
                            if (File.Exists(imgPath))
                            {
                                // 统一使用磁盘 MD5+扩展名 作为文件名（与 DataSource 一致）
                                var md5 = FileManager.GetMD5WithFilePath(imgPath);
                                // 导出包保留原始页图文件名
                                var fileName = isExport ? Path.GetFileName(imgPath) : md5 + Path.GetExtension(imgPath);
                                var fileSize = FileManager.GetFileSizeByFilePath(imgPath);
                                duList.Add(new DesUnit { FileName = fileName, Url = imgPath, Md5 = md5, Size = fileSize, Type = MediaTypeEnum.PICTURE.ToString() });
                            }
                        }
                        // Office widgets stop here, so no font or media file entry is gathered for
                        // them.
                        continue;
                    }
                    else if (wm.Type == MediaTypeEnum.COLORFUL_TEXT.ToString() || (wm.Type == MediaTypeEnum.PICTURE_GROUP.ToString() && wm.OriginalType == MediaTypeEnum.COLORFUL_TEXT.ToString()))
                    {
                        // Colorful text lists its rendered pictures and, for the texture effect,
                        // the texture file; missing metadata or a missing texture file ends this
                        // widget's handling before font collection.
                        ColorfulTextMediaInfo? colorfulTextMediaInfo = wm.GetMetadata<ColorfulTextMediaInfo>();
                        if (colorfulTextMediaInfo != null)
                        {
                            GetPictureListSource(colorfulTextMediaInfo.PictureListSource, ref duList);
                            if (colorfulTextMediaInfo.ContentInfo.TextProperty.EffectTypeInfo.EffectType == ColorfulTextEffectType.TEXTURE)
                            {
                                var tmpTexturePath = colorfulTextMediaInfo.ContentInfo.TextProperty.EffectTypeInfo.TempTexturePath;
                                if (File.Exists(tmpTexturePath))
                                {
                                    var md5 = FileManager.GetMD5WithFilePath(tmpTexturePath);
                                    var fileName = md5 + Path.GetExtension(tmpTexturePath);
                                    var fileSize = FileManager.GetFileSizeByFilePath(tmpTexturePath);

                                    duList.Add(new DesUnit { FileName = fileName, Url = tmpTexturePath, Md5 = md5, Size = fileSize, Type = MediaTypeEnum.COLORFUL_TEXT.ToString() });
                                }
                                else
                                {
                                    continue;
                                }
                            }
                        }
                        else
                        {
                            NLogHelper.LogInfo(LogModuleType.Publish, "Convert container GetMetadata == null");
                            continue;
                        }
                    }
                    else if (wm.Type == MediaTypeEnum.ARCH_TEXT.ToString() || (wm.Type == MediaTypeEnum.PICTURE_GROUP.ToString() && wm.OriginalType == MediaTypeEnum.ARCH_TEXT.ToString()))
                    {
                        // Rich text lists its rendered pictures and takes Type from the display
                        // style, defaulting to PAGE_SWITCH; static text with exactly one picture
                        // gets in-animation type 0.
                        RichTextInfo? richTextMediaInfo = wm.GetMetadata<RichTextInfo>();
                        //将元数据类型转为实际类型
                        if (richTextMediaInfo != null)
                        {
                            GetPictureListSource(richTextMediaInfo.PictureListSource, ref duList);
                            richTextMediaInfo.Type = richTextMediaInfo.Content?.DisplayStyle?.Type ?? SwitchingType.PAGE_SWITCH;
                            if (richTextMediaInfo.Type == SwitchingType.STATIC && richTextMediaInfo.PictureListSource != null && richTextMediaInfo.PictureListSource.Count == 1)
                            {
                                richTextMediaInfo.PictureListSource[0].InAnimation.Type = 0;
                            }
                        }
                        else
                        {
                            NLogHelper.LogInfo(LogModuleType.Publish, "Convert container GetMetadata == null");
                            continue;
                        }
                    }
                    //找出字体
                    WidgetHelper.GetFontsByWidget(usedFonts, wm);

                    //时钟类型，夏令时转换
                    if (wm.Type == MediaTypeEnum.ANALOG_CLOCK.ToString() || wm.Type == MediaTypeEnum.DIGITAL_CLOCK.ToString())
                    {
                        WidgetHelper.SummerTimeConversion(wm);
                    }
                    else if (wm.Type == MediaTypeEnum.HDMI.ToString())
                    {
                        // HDMI, stream media, HTML, RSS, table and database widgets stop after
                        // font collection, so no file entry is made for them.
                        continue;
                    }
                    else if (wm.Type == MediaTypeEnum.STREAM_MEDIA.ToString())
                    {
                        continue;
                    }
                    else if (wm.Type == MediaTypeEnum.HTML.ToString())
                    {
                        continue;
                    }
                    else if (wm.Type == MediaTypeEnum.SIMPLE_RSS.ToString())
                    {
                        continue;
                    }
                    else if (wm.Type == MediaTypeEnum.TABLE.ToString() ||
                            wm.Type == MediaTypeEnum.DATABASE.ToString())
                    {
                        continue;
                    }
                    else if (wm.Type == MediaTypeEnum.VIDEO.ToString())
                    {
                        // 视频切分逻辑：如果视频已经被切分，添加切分片段；否则添加原始文件
                        var segments = wm.Segments;
                        if (segments != null && segments.Count > 0)
                        {
                            var log = LogModuleType.VideoSplitCascadeTestCase10;
                            NLogHelper.LogDebug(log,
                                $"VideoSplit TestCase10: Collecting split media files for publish, " +
                                $"widgetUuid={wm.Uuid}, segmentCount={wm.Segments.Count}, " +
                                $"originalVideoSkipped=true");
                            
                            AddVideoSegmentsToDuList(wm, ref duList);
                            continue;
                        }
                    }
                    
                    // 其他媒体类型的文件添加逻辑
                    if (!string.IsNullOrWhiteSpace(wm.OriginalDataSource))
                    {
                        // Unlike Convert_Widgets, a missing DataSource still adds an entry, with
                        // only Type and Size filled.
                        var fileData = new DesUnit();
                        if (wm.DataSource != null)
                        {
                            fileData.FileName = wm.DataSource;
                            fileData.Url = wm.OriginalDataSource;
                            if (wm.DataSource.Contains("."))
                            {
                                fileData.Md5 = wm.DataSource.Split('.')[0];
                            }
                            else
                            {
                                fileData.Md5 = wm.DataSource;
                            }
                            //兼容处理1080屏幕时，md5多次后缀问题： 去掉 "For1080" 后缀
                            if (fileData.Md5 != null && fileData.Md5.EndsWith("For1080"))
                            {
                                fileData.Md5 = fileData.Md5.Replace("For1080", "");
                            }

                            fileData.FileName = wm.DataSource;
                        }
                        fileData.Type = wm.Type;
                        fileData.Size = GetWidgetMediaFileSize(wm);
                        duList.Add(fileData);
                    }
                }
                // Duplicate family names are removed before the font files are looked up.
                usedFonts = usedFonts.Distinct().ToList();
                foreach (var fontFamily in usedFonts)
                {
                    // A font is looked up first among the default fonts by family name, then
                    // through the custom font manager; only files present on disk are listed, with
                    // an empty MD5 and the family as Name.
                    var geted = CustomFontManager.Instance.DefaultFontInfoList.FirstOrDefault(x => x.FontFamilyName == fontFamily)?.FontPath;
                    if (string.IsNullOrEmpty(geted))
                    {
                        geted = CustomFontManager.Instance.GetFontPath(fontFamily);
                    }
                    if (!string.IsNullOrEmpty(geted) && !string.IsNullOrEmpty(geted))
                    {
                        if (File.Exists(geted))
                        {
                            var size = FileManager.GetFileSizeByFilePath(geted);
                            duList.Add(new DesUnit
                            {
                                FileName = Path.GetFileName(geted),
                                Name = fontFamily,
                                Url = geted,
                                Md5 = "",
                                Size = size,
                                Type = MediaTypeEnum.FONT.ToString()
                            });
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Adds one PICTURE resource per existing picture file, named by MD5 and extension; a null
        /// collection adds nothing and missing files are skipped.
        /// </summary>
        private static void GetPictureListSource(ObservableCollection<PictureItem> pictureListSource, ref List<DesUnit> duList)
        {
            if (pictureListSource != null)
            {
                foreach (var pictureItem in pictureListSource)
                {
                    if (File.Exists(pictureItem.OriginalDataSource))
                    {
                        var md5 = FileManager.GetMD5WithFilePath(pictureItem.OriginalDataSource);
                        var fileName = md5 + System.IO.Path.GetExtension(pictureItem.OriginalDataSource);
                        var fileSize = FileManager.GetFileSizeByFilePath(pictureItem.OriginalDataSource);

                        duList.Add(new DesUnit { FileName = fileName, Url = pictureItem.OriginalDataSource, Md5 = md5, Size = fileSize, Type = MediaTypeEnum.PICTURE.ToString() });
                    }
                }
            }
        }

        /// <summary>
        /// 值转换，像素、百分比转换
        /// </summary>
        /// <param name="value">值</param>
        /// <param name="dimension">维度(x轴/y轴)</param>
        /// <returns>单位为像素的值</returns>
        private static double LayoutValueToPixels(string value, double dimension)
        {
            // Empty or blank values count as 0 pixels.
            if (string.IsNullOrWhiteSpace(value))
            {
                return 0;
            }

            string trimmedValue = value.Trim();
            bool isPercentage = trimmedValue.Contains("%");
            double numericValue = trimmedValue.Replace("%", string.Empty).ToDouble();

            if (!isPercentage)
            {
                return numericValue;
            }

            // Example: "25%" of 1920 gives 480, while "300" is returned as 300 whatever the
            // dimension.
            return numericValue * dimension / 100.0;
        }

        /// <summary>
        /// Builds the string field by field with two-digit padding for month, day and time, and
        /// always appends Z+08:00 whatever the machine's time zone; 9:05:03 becomes T09:05:03 after
        /// the date part. The year is written as is.
        /// </summary>
        private string ConvertDateTimeToTPlayer(DateTime someTime)
        {
            //2019-07-10T12:00:00Z+08:00
            return $"{someTime.Year}-{someTime.Month.ToString().PadLeft(2, '0')}-{someTime.Day.ToString().PadLeft(2, '0')}T{someTime.Hour.ToString().PadLeft(2, '0')}:{someTime.Minute.ToString().PadLeft(2, '0')}:{someTime.Second.ToString().PadLeft(2, '0')}Z+08:00";
        }

        /// <summary>
        /// Normalizes the per-page time of a table to seconds and of rich text to milliseconds,
        /// judging the unit by the size of the value.
        /// </summary>
        private static void UpdateRemainDuration(WidgetData item)
        {
            if (item.Type == MediaTypeEnum.TABLE.ToString())
            {
                // Metadata not already typed as TableInfo is parsed from its string form.
                TableInfo metadata2 = new TableInfo();
                if (item.Metadata is not TableInfo)
                {
                    metadata2 = iJsonConvert.DeserializeObject<TableInfo>(item.Metadata.ToString());
                }
                else
                {
                    metadata2 = (TableInfo)item.Metadata;
                }
                if (metadata2.Content?.DisplayStyle?.PageSwitchAttributes != null)
                {
                    long tmpVar = metadata2.Content.DisplayStyle.PageSwitchAttributes.RemainDuration;
                    // Table: 1000 or more is read as milliseconds and divided with integer
                    // division, so 5500 becomes 5 and 999 is left as it is.
                    if (metadata2.Content.DisplayStyle.PageSwitchAttributes.RemainDuration >= 1000)
                    {
                        metadata2.Content.DisplayStyle.PageSwitchAttributes.RemainDuration = metadata2.Content.DisplayStyle.PageSwitchAttributes.RemainDuration / 1000;
                        NLogHelper.LogDebug(LogModuleType.Publish, $"表格窗口 {item.Name} (UUID: {item.Uuid}) 每页播放时长单位转换：{tmpVar}毫秒 -> {metadata2.Content.DisplayStyle.PageSwitchAttributes.RemainDuration}秒，媒体播放时长: {item.Duration}毫秒");
                    }
                    else
                    {
                        NLogHelper.LogDebug(LogModuleType.Publish, $"表格窗口 {item.Name} (UUID: {item.Uuid}) 每页播放时长: {metadata2.Content.DisplayStyle.PageSwitchAttributes.RemainDuration}秒（无需转换），媒体播放时长: {item.Duration}毫秒");
                    }
                }
            }
            else if (item.Type == MediaTypeEnum.ARCH_TEXT.ToString())
            {
                RichTextInfo metadata3 = new RichTextInfo();
                if (item.Metadata is not RichTextInfo)
                {
                    metadata3 = iJsonConvert.DeserializeObject<RichTextInfo>(item.Metadata.ToString());
                }
                else
                {
                    metadata3 = (RichTextInfo)item.Metadata;
                }
                if (metadata3.Content?.DisplayStyle?.PageSwitchAttributes != null)
                {
                    long tmpVar = metadata3.Content.DisplayStyle.PageSwitchAttributes.RemainDuration;
                    // Rich text: 100 or less is read as seconds and multiplied, so 5 becomes 5000;
                    // larger values are kept as milliseconds.
                    if (metadata3.Content.DisplayStyle.PageSwitchAttributes.RemainDuration <= 100)
                    {
                        metadata3.Content.DisplayStyle.PageSwitchAttributes.RemainDuration = metadata3.Content.DisplayStyle.PageSwitchAttributes.RemainDuration * 1000;
                        NLogHelper.LogDebug(LogModuleType.Publish, $"文本窗口 {item.Name} (UUID: {item.Uuid}) 每页播放时长单位转换：{tmpVar}秒 -> {metadata3.Content.DisplayStyle.PageSwitchAttributes.RemainDuration}毫秒，媒体播放时长: {item.Duration}毫秒");
                    }
                    else
                    {
                        NLogHelper.LogDebug(LogModuleType.Publish, $"文本窗口 {item.Name} (UUID: {item.Uuid}) 每页播放时长: {metadata3.Content.DisplayStyle.PageSwitchAttributes.RemainDuration}毫秒（无需转换），媒体播放时长: {item.Duration}毫秒");
                    }
                }
            }
        }

        /// <summary>
        /// 将WidgetContainerData转换为包含一个WidgetData的新容器
        /// </summary>
        private int ConvertContainerDataToNewContainer(PlayListData playListData, WidgetContainerData WCitem, int WidgetIndex,
            SceneData sceneItem, WidgetContainerData wcm, DeviceModel deviceModel, bool isExport)
        {
            // Each widget in the container gets the next id and sits one z-order above its
            // container.
            foreach (var item in WCitem.Contents.Widgets)
            {
                item.Id = WidgetIndex++;
                item.BackgroundColor ??= "#00000000";
                item.ZOrder = WCitem.ZOrder + 1;
                item.Enable = true;
                item.BackgroundDrawable = "";
                item.BackgroundMusic = "";

                // The aspect lock is read from the widget's old border before that border is
                // replaced below.
                bool isAspectRatioLocked = item.Border?.AspectRatio?.IsLocked ?? false;
                // Colorful text, video and GIF count as media files here; for them the lock is
                // dropped for JT programs or when the device lacks the lock capability, and a null
                // device counts as lacking it.
                bool isMediaFileType = Enum.TryParse<MediaTypeEnum>(item.Type, out var mediaType) &&
                                       (mediaType == MediaTypeEnum.COLORFUL_TEXT || mediaType == MediaTypeEnum.VIDEO || mediaType == MediaTypeEnum.GIF);
                bool isSupportLockAspectRatio = deviceModel?.SFConfig?.ConfigInfo?.IsSupportAspectRatioLockCapability ?? false;

                if ((playListData.ProgramType.IsJtProgram() || !isSupportLockAspectRatio) && isMediaFileType)
                {
                    isAspectRatioLocked = false;
                }
                // Inside its container the widget fills the whole area; the container carries the
                // position.
                item.Layout = new Layout();
                item.Layout.Setxyzwh("0%", "0%", "100%", "100%");
                item.Border = new Border
                {
                    Name = "border",
                    BorderThickness = "0px,0px,0px,0px",
                    CornerRadius = "2%",
                    BackgroundColor = "#FF000000",
                    Effects = new ScrollEffect
                    {
                        MoveType = MoveType.CLOCK_WISE,
                        Speed = 3
                    },
                    Style = 0
                };
                // The lock survives the border reset by being written onto the new border.
                item.Border.AspectRatio.IsLocked = isAspectRatioLocked;

                // Locked media files keep ORIGINAL_SIZE; everything else is stretched to FULL.
                if (isMediaFileType)
                {
                    item.DisplayRatio = isAspectRatioLocked ? "ORIGINAL_SIZE" : "FULL";
                }
                else
                {
                    item.DisplayRatio = "FULL";
                }
                item.OutAnimation = new OutAnimation
                {
                    type = 0,
                    duration = 1000
                };
                // itemTmpWidget is the same widget; the always-on constraint is set on it.
                var itemTmpWidget = item;
                itemTmpWidget.Constraints = new List<Constraints>()
                            {
                                new Constraints()
                                {
                                    StartTime = "1970-01-01T00:00:00Z+8:00",
                                    EndTime = "4012-01-01T23:59:59Z+8:00",
                                    Cron = new List<string>()
                                    {
                                        "0 0 0 ? * 1,2,3,4,5,6,7"
                                    }
                                }
                            };

                //WidgetData
                if (item.Metadata != null)
                {
                    // Metadata is replaced by that of a page-level widget in the source playlist
                    // with the same Uuid when one exists, then goes through ConvertMetadata.
                    foreach (var scene in playListData.SceneItems)
                    {
                        foreach (var widgetItem in scene.Page.Widgets)
                        {
                            if (widgetItem.Uuid == item.Uuid)
                            {
                                item.Metadata = widgetItem.Metadata;
                            }
                        }
                    }
                    item.Metadata = ConvertMetadata(item, isExport);
                    sceneItem.Thumbpath = null;
                }
                // A container fold moves onto each of its widgets and the new container loses its
                // border.
                if (WCitem.Fold != null)
                {
                    item.Fold = WCitem.Fold;
                    wcm.Border = null;
                }
                // wcm collects the rewritten widgets; they are the same objects WCitem still
                // holds.
                wcm.Contents.Widgets.Add(item);
            }
            return WidgetIndex;
        }

        /// <summary>
        /// 媒体数据(WidgetData)输出为媒体容器数据(WidgetContainerData)
        /// </summary>
        /// <param name="item"></param>
        /// <returns></returns>
        private WidgetContainerData ConvertWidgetContainerData(WidgetData item, double width, double height,
            bool isLongScreen, FoldModel tempFM, bool isExport, ref int WidgetContainerIndex, ref int WidgetIndex)
        {
            // Takes the next widget id, then computes the container layout in percent of the
            // program size from the widget's current layout.
            item.Id = WidgetIndex++;

            Layout newLayout = new Layout();
            newLayout.screenWidth = width;
            newLayout.screenHeight = height;

            double layoutX = LayoutValueToPixels(item.Layout.x, width);
            double layoutY = LayoutValueToPixels(item.Layout.y, height);
            double layoutWidth = LayoutValueToPixels(item.Layout.width, width);
            double layoutHeight = LayoutValueToPixels(item.Layout.height, height);

            if (isLongScreen)
            {
                // A widget that crosses a fold line fills the whole area; its pieces are described
                // by its Fold.
                if (IsCrossLine(tempFM, item))
                {
                    newLayout.Setxyzwh("0%", "0%", "100%", "100%");
                }
                else if (tempFM.Orientation == "HORIZONTAL")
                {
                    // Horizontal fold: x wraps into one program width and the strip number moves y
                    // down by height divided by Count per strip. Example with width 1920, height
                    // 1080, Count 1: x 2500, y 0 gives x 580 (about 30.2%) and y 100%.
                    double xnew = layoutX % width;
                    int index = (int)(layoutX / width);
                    newLayout.Setxyzwh($"{xnew/width*100}%", $"{(layoutY + (height / tempFM.Count * index))/height*100}%", $"{layoutWidth / width * 100}%", $"{layoutHeight / height * 100}%");
                }
                else
                {
                    double ynew = layoutY % height;
                    int index = (int)(layoutY / height);
                    newLayout.Setxyzwh($"{(layoutX + (width / tempFM.Count * index))/width*100}% ", $"{ynew / height * 100}%", $"{layoutWidth / width * 100}%", $"{layoutHeight / height * 100}%");
                }
            }
            else
            {
                // Normal screens: plain pixel-to-percent conversion, so x 480 of 1920 gives 25%.
                newLayout.Setxyzwh($"{layoutX/width*100}%", $"{layoutY/height*100}%", $"{layoutWidth/width*100}%", $"{layoutHeight/height*100}%");
            }

            // PCType 0 here, while containers kept in the first pass of ConvertPlaylist are set to
            // 1.
            var widgetContainerData = new WidgetContainerData()
            {
                Id = WidgetContainerIndex++,
                PCType = 0,
                PickPolicy = "ORDER",
                Name = item.Name,
                Layout = newLayout,
                Enable = true,
                ZOrder = item.ZOrder
            };

            // The new container holds exactly this one widget.
            widgetContainerData.Contents = new Contents
            {
                Widgets = new ObservableCollection<WidgetData>()
                {
                    item
                }
            };

            widgetContainerData.AudioGroup = item.AudioGroup;
            widgetContainerData.Border = new Border
            {
                Name = "border",
                BorderThickness = "0px,0px,0px,0px",
                CornerRadius = "2%",
                BackgroundColor = "#FF000000",
                Effects = new ScrollEffect
                {
                    MoveType = MoveType.CLOCK_WISE,
                    Speed = 3
                },
                Style = 0
            };
            // The aspect lock and type are copied from the widget's border before that border is
            // reset further down; moving these lines after the reset would lose them.
            widgetContainerData.Border.AspectRatio.IsLocked = item.Border.AspectRatio.IsLocked;
            widgetContainerData.Border.AspectRatio.Type = item.Border.AspectRatio.Type;
            item.BackgroundColor ??= "#00000000";
            item.Enable = true;
            item.BackgroundDrawable = "";
            item.BackgroundMusic = "";
            // isAspectRatioLocked is also read from the old border, which is still in place here.
            bool isAspectRatioLocked = item.Border?.AspectRatio?.IsLocked ?? false;
            if (Enum.TryParse<MediaTypeEnum>(item.Type, out var mediaType) &&
                (mediaType == MediaTypeEnum.COLORFUL_TEXT || mediaType == MediaTypeEnum.VIDEO || mediaType == MediaTypeEnum.GIF))
            {
                item.DisplayRatio = isAspectRatioLocked ? "ORIGINAL_SIZE" : "FULL";
            }
            else
            {
                item.DisplayRatio = "FULL";
            }
            // The widget fills its new container; its original position now lives only in the
            // container layout.
            item.Layout = new Layout();
            item.Layout.Setxyzwh("0%", "0%", "100%", "100%");
            item.Border = new Border
            {
                Name = "border",
                BorderThickness = "0px,0px,0px,0px",
                CornerRadius = "2%",
                BackgroundColor = "#FF000000",
                Effects = new ScrollEffect
                {
                    MoveType = MoveType.CLOCK_WISE,
                    Speed = 3
                },
                Style = 0
            };
            item.OutAnimation = new OutAnimation
            {
                type = 0,
                duration = 1000
            };
            item.Constraints = new List<Constraints>()
                            {
                                new Constraints()
                                {
                                    StartTime = "1970-01-01T00:00:00Z+8:00",
                                    EndTime = "4012-01-01T23:59:59Z+8:00",
                                    Cron = new List<string>()
                                    {
                                        "0 0 0 ? * 1,2,3,4,5,6,7"
                                    }
                                }
                            };

            return widgetContainerData;
        }


        //长屏折叠（当前为单屏横向）
        private FoldModel GetLongScreenFoldModel(PlayListData data, DeviceModel deviceModel)
        {
            // A single horizontal fold: the fold size is the program canvas and the real size is
            // the device display, the sizes IsCrossLine and ConvertToFoldWidget measure strips
            // against.
            return new FoldModel()
            {
                Count = 1,
                Orientation = "HORIZONTAL",
                FoldWidth = (int)data.Width,
                FoldHeight = (int)data.Height,
                RealWidth = deviceModel.DisplayWidth,
                RealHeight = deviceModel.DisplayHeight,
            };
        }

        private bool IsCrossLine(FoldModel foldModel, WidgetData data)
        {
            // Widget edges are converted against the fold size, the program canvas, while fold
            // lines are placed at multiples of the real display size.
            double x = LayoutValueToPixels(data.Layout.x, foldModel.FoldWidth);
            double y = LayoutValueToPixels(data.Layout.y, foldModel.FoldHeight);
            double width = LayoutValueToPixels(data.Layout.width, foldModel.FoldWidth);
            double height = LayoutValueToPixels(data.Layout.height, foldModel.FoldHeight);
            for (int i = 0; i < foldModel.Count; i++)
            {
                // Example: with RealWidth 1000 a widget at x 800, width 500 spans 800 to 1300 and
                // crosses the line at 1000; at x 500, width 500 it ends exactly on the line and
                // does not cross.
                double rx = foldModel.Orientation == "HORIZONTAL" ? (i + 1) * foldModel.RealWidth : 0;
                double ry = foldModel.Orientation == "HORIZONTAL" ? 0 : (i + 1) * foldModel.RealHeight;
                // && binds tighter than ||. A widget counts as crossing when it straddles the
                // vertical line at rx or the horizontal line at ry. GetLongScreenFoldModel sets
                // Count to 1, so only i 0 is tested and the fold line sits at the real size.
                if (x < rx && x + width > rx || y < ry && y + height > ry)
                {
                    return true;
                }
            }

            return false;
        }

        private void ConvertToFoldWidget(FoldModel model, WidgetData rawData)
        {
            // The widget rectangle is rounded to whole pixels on the program canvas before it is
            // cut into display-wide strips.
            var x = (int)Math.Round(LayoutValueToPixels(rawData.Layout.x, model.FoldWidth));
            var y = (int)Math.Round(LayoutValueToPixels(rawData.Layout.y, model.FoldHeight));
            var width = (int)Math.Round(LayoutValueToPixels(rawData.Layout.width, model.FoldWidth));
            var height = (int)Math.Round(LayoutValueToPixels(rawData.Layout.height, model.FoldHeight));

            int count = 0;

            int index = 0;
            if (model.Orientation == "HORIZONTAL")
            {
                // index is the strip where the widget starts and count the number of strips it
                // touches, minus one when its far edge lands exactly on a strip boundary. With
                // RealWidth 1000, x 800 and width 500 give index 0 and count 2; x 500 and width
                // 500 give count 1.
                index = x / model.RealWidth;
                count = ((width + x) / model.RealWidth) - (x / model.RealWidth) + 1;
                if ((width + x) % model.RealWidth == 0)
                {
                    count--;
                }
            }
            else
            {
                // The vertical case counts strips the same way on heights.
                index = y / model.RealHeight;
                count = ((height + y) / model.RealHeight) - (y / model.RealHeight) + 1;
                if ((height + y) % model.RealHeight == 0)
                {
                    count--;
                }
            }
            // The new fold keeps orientation and real size, is tagged with the widget Uuid, and
            // replaces any fold the widget had.
            FoldModel fm = new FoldModel();
            fm.Count = count;
            fm.Enable = true;
            fm.Orientation = model.Orientation;
            fm.RealHeight = model.RealHeight;
            fm.RealWidth = model.RealWidth;
            fm.Uuid = rawData.Uuid.ToString();

            // One LayoutBase per touched strip, starting from the first strip.
            for (int i = index; i < count + index; i++)
            {

                LayoutBase layoutBase = new LayoutBase();

                if (model.Orientation == "HORIZONTAL")
                {
                    if (i == index)
                    {
                        // First piece: from the widget's offset inside its strip to the strip's
                        // right edge; x 800 with RealWidth 1000 gives X 800 and Width 200.
                        layoutBase.X = x - i * model.RealWidth;
                        layoutBase.Height = height;
                        layoutBase.Width = model.RealWidth - layoutBase.X;
                        layoutBase.Y = y + i * model.RealHeight / model.Count;

                    }
                    else if (i == index + count - 1)
                    {
                        // Last piece: from the strip's left edge to the widget's right edge, so x
                        // 800 and width 500 give Width 300 in strip 1; Y moves down by RealHeight
                        // divided by Count for each strip.
                        layoutBase.X = 0;
                        layoutBase.Height = height;
                        layoutBase.Width = width + x - model.RealWidth * i;
                        layoutBase.Y = model.RealHeight / model.Count * i + y;
                    }
                    else
                    {
                        // Middle pieces cover a whole strip width.
                        layoutBase.X = 0;
                        layoutBase.Height = height;
                        layoutBase.Width = model.RealWidth;
                        layoutBase.Y = model.RealHeight / model.Count * i + y;
                    }

                }
                else
                {
                    // Vertical orientation mirrors the same three cases on the y axis and shifts X
                    // by RealWidth divided by Count per strip.
                    if (i == index)
                    {
                        layoutBase.Y = y - i * model.RealHeight;
                        layoutBase.Width = width;
                        layoutBase.Height = model.RealHeight - layoutBase.Y;
                        layoutBase.X = x + i * model.RealWidth / model.Count;
                    }
                    else if (i == index + count - 1)
                    {
                        layoutBase.Y = 0;
                        layoutBase.Width = width;
                        layoutBase.Height = height + y - model.RealHeight * i;
                        layoutBase.X = model.RealWidth / model.Count * i + x;
                    }
                    else
                    {
                        layoutBase.Y = 0;
                        layoutBase.Width = width;
                        layoutBase.Height = model.RealHeight;
                        layoutBase.X = model.RealWidth / model.Count * i + x;
                    }

                }
                fm.LayoutItems.Add(layoutBase);
            }
            rawData.Fold = fm;

        }

        /// <summary>
        /// 将布局坐标映射到当前 FoldModel 的屏幕空间中
        /// </summary>
        /// <param name="tempFM">折叠模型</param>
        /// <param name="layout">布局</param>
        /// <returns></returns>
        private void LayoutConvert(FoldModel tempFM, Layout layout, bool isout = true)
        {
            // Maps a point between the long canvas and the folded display in whole pixels; the
            // layout strings must hold plain integers, since Convert.ToInt32 parses them.
            if (tempFM != null)
            {
                int x = 0;
                int y = 0;
                if (tempFM.Orientation == "VERTICAL")
                {
                    // Vertical is the same mapping with the axes swapped.
                    if (isout)
                    {
                        x = System.Convert.ToInt32(layout.y) / tempFM.RealHeight * (tempFM.RealWidth / tempFM.Count) + System.Convert.ToInt32(layout.x);
                        y = System.Convert.ToInt32(layout.y) % tempFM.RealHeight;
                    }
                    else
                    {
                        x = System.Convert.ToInt32(layout.x) % (tempFM.RealWidth / tempFM.Count);
                        y = System.Convert.ToInt32(layout.x) / (tempFM.RealWidth / tempFM.Count) * tempFM.RealHeight + System.Convert.ToInt32(layout.y);
                    }
                }
                else if(tempFM.Orientation== "HORIZONTAL")
                {
                    // Horizontal outward: x wraps into one display width and each wrap moves y
                    // down by RealHeight divided by Count. With RealWidth 1000, RealHeight 400,
                    // Count 2, x 1300 and y 50 give x 300, y 250, and the inward branch turns x
                    // 300, y 250 back into 1300, 50.
                    if (isout)
                    {
                        x = System.Convert.ToInt32(layout.x) % tempFM.RealWidth;
                        y = System.Convert.ToInt32(layout.x) / tempFM.RealWidth * (tempFM.RealHeight / tempFM.Count) + System.Convert.ToInt32(layout.y);
                    }
                    else
                    {
                        x = System.Convert.ToInt32(layout.y) / (tempFM.RealHeight / tempFM.Count) * tempFM.RealWidth + System.Convert.ToInt32(layout.x);
                        y = System.Convert.ToInt32(layout.y) % (tempFM.RealHeight / tempFM.Count);
                    }
                }

                // Only x and y are rewritten; width and height are untouched.
                layout.x = x.ToString();
                layout.y = y.ToString();
            }
        }

        /// <summary>
        /// 修正时间，如果值为空的话显示不同步，一说秒不会显示
        /// </summary>
        /// <param name="list"></param>
        private void CorrectConstraints(List<Constraints> list)
        {
            // The first entry is the reference; the list must not be empty and its isNotForever
            // must hold a value.
            var isNotForever = list[0].isNotForever;
            // For a window that is not forever only the clock times are kept, and the date parts
            // are replaced by the fixed wide start and end dates used elsewhere in this file.
            if (!isNotForever.Value) {
                var startT = list[0].StartTime.Split('T')[1].Split('Z')[0];
                var endT = list[0].EndTime.Split('T')[1].Split('Z')[0];
                list[0].StartTime = "1970-01-01T"+ startT + "Z+08:00";
                list[0].EndTime = "4012-01-01T" + endT + "Z+08:00";
            }
            // An end time not written as 24:00:00 is parsed; if it falls in the 23:59 minute its
            // seconds are pushed to 59, so 23:59:30 becomes 23:59:59, and the result is written
            // back through DateTimeHelper.GetDateTime.
            if (!list[0].EndTime.Contains("24:00:00"))
            {
                var endTime = DateTimeHelper.GetTimeFromString(list[0].EndTime);
                if (endTime.Hour == 23 && endTime.Minute == 59)
                {
                    endTime = endTime.AddSeconds(59 - endTime.Second);
                }
                list[0].EndTime = DateTimeHelper.GetDateTime(endTime);
            }
            // Every later entry takes the first entry's date parts and keeps its own time from the
            // T onward.
            string commonStartTime = list[0].StartTime.Split('T')[0];
            string commonEndTime = list[0].EndTime.Split('T')[0];
            for (int i = 1; i < list.Count; i++)
            {
                list[i].StartTime = commonStartTime + list[i].StartTime.Substring(list[i].StartTime.IndexOf('T'));
                list[i].EndTime = commonEndTime + list[i].EndTime.Substring(list[i].EndTime.IndexOf('T'));
            }
            // isNotForever is cleared on all entries, so the null-ignoring serializer leaves it
            // out.
            foreach (var item in list)
            {
                item.isNotForever = null;
            }
        }

        /// <summary>
        /// Serializes each document into a DesUnit holding its JSON text, the MD5 of that text and
        /// its file name; these file names are what the relation document refers to.
        /// </summary>
        public Planlist ConvertPlanlist(List<PlaySolutionRelation> PlayRelations,
            List<PlaysolutionData> PlaySolutions,
            List<PlayListData> Playlists,
            List<ScheduleConstraints> ScheduleConstraints,
            List<AudioListData> audioDataList,
            List<DesUnit> Resources, string name,
            List<FileInfo> pageThumbnailList)
        {
            Planlist model = new Planlist
            {
                Source = new Source() { platform = 2, type = 1 },
                Name = name
            };
            // Null properties are left out and PublishContractResolver decides which members
            // appear; each MD5 is taken over exactly this indented text, so changing these
            // settings changes every MD5.
            var jsonSettings = new JsonSerializerSettings
            {
                NullValueHandling = NullValueHandling.Ignore,
                ContractResolver = new PublishContractResolver()
            };


            foreach (PlaySolutionRelation jObj in PlayRelations)
            {
                var json = JsonConvert.SerializeObject(jObj, Formatting.Indented, jsonSettings);
                DesUnit data = new DesUnit()
                {
                    FileName = jObj.Name + ".json",
                    Md5 = FileManager.GetMD5WithString(json),
                    Protocol = json
                };
                model.PlayRelations.Add(data);
            }

            foreach (var item in PlaySolutions)
            {
                var json = JsonConvert.SerializeObject(item, Formatting.Indented, jsonSettings);
                DesUnit data = new DesUnit()
                {
                    FileName = item.Name + ".json",
                    Md5 = FileManager.GetMD5WithString(json),
                    Protocol = json
                };
                model.PlaySolutions.Add(data);
            }

            foreach (var jObj in Playlists)
            {
                var json = JsonConvert.SerializeObject(jObj, Formatting.Indented, jsonSettings);
                // Playlists are named by Id, so two playlists with the same Id would get the same
                // file name.
                DesUnit data = new DesUnit()
                {
                    FileName = $"playlist{jObj.Id}.json",
                    Md5 = FileManager.GetMD5WithString(json),
                    Protocol = json
                };
                model.Playlists.Add(data);
            }

            foreach (var item in ScheduleConstraints)
            {
                var json = JsonConvert.SerializeObject(item, Formatting.Indented, jsonSettings);
                DesUnit data = new DesUnit()
                {
                    FileName = $"{item.Name}.json",
                    Md5 = FileManager.GetMD5WithString(json),
                    Protocol = json
                };
                model.ScheduleConstraints.Add(data);
            }

            foreach (var data in audioDataList)
            {
                var json = JsonConvert.SerializeObject(data, Formatting.Indented, jsonSettings);
                // Audio units are named by the AudioGroup set in Convert_AudioListData, or an
                // empty name if none was set.
                DesUnit unit = new DesUnit
                {
                    FileName = data.AudioGroup ?? "",
                    Md5 = FileManager.GetMD5WithString(json),
                    Protocol = json
                };
                model.Audiolists.Add(unit);
            }


            // Resources is the caller's list itself, not a copy.
            model.Resources = Resources;

            // Thumbnails carry only name and MD5; the local path kept in FileInfo is not part of
            // the plan.
            foreach (var item in pageThumbnailList)
            {
                model.Thumbnails.Add(new()
                {
                    FileName = item.Name,
                    Md5 = item.MD5
                });
            }

            return model;
        }

        /// <summary>
        /// 导出/发布前快照每个 WidgetData 的 AiGenerated，用于序列化后还原（protobuf 不含 AiGenerated）。
        /// </summary>
        private static Dictionary<Guid, bool> SnapshotAiGeneratedFlags(PlayListData? playListData)
        {
            // Keyed by widget Uuid, so when two widgets share a Uuid the later one wins; the
            // injected watermark widget is skipped inside containers.
            var map = new Dictionary<Guid, bool>();
            if (playListData?.SceneItems == null) return map;
            foreach (var scene in playListData.SceneItems)
            {
                if (scene.Page == null) continue;
                if (scene.Page.Widgets != null)
                {
                    foreach (var w in scene.Page.Widgets)
                    {
                        if (w == null) continue;
                        map[w.Uuid] = w.AiGenerated;
                    }
                }
                if (scene.Page.WidgetContainers != null)
                {
                    foreach (var container in scene.Page.WidgetContainers)
                    {
                        if (container.Contents?.Widgets == null) continue;
                        foreach (var w in container.Contents.Widgets)
                        {
                            if (w == null || w.Name == "ai-watermark-window") continue;
                            map[w.Uuid] = w.AiGenerated;
                        }
                    }
                }
            }
            return map;
        }

        /// <summary>
        /// 将快照中的 AiGenerated 写回（protobuf 序列化会丢弃该字段）。
        /// </summary>
        private static void RestoreAiGeneratedFlags(PlayListData? playListData, Dictionary<Guid, bool> aiGeneratedByUuid)
        {
            // An empty map restores nothing; widgets whose Uuid is not in the map keep their
            // current flag.
            if (playListData?.SceneItems == null || aiGeneratedByUuid.Count == 0) return;
            foreach (var scene in playListData.SceneItems)
            {
                if (scene.Page == null) continue;
                if (scene.Page.Widgets != null)
                {
                    foreach (var w in scene.Page.Widgets)
                    {
                        if (w == null) continue;
                        if (aiGeneratedByUuid.TryGetValue(w.Uuid, out bool ai))
                        {
                            w.AiGenerated = ai;
                        }
                    }
                }
                if (scene.Page.WidgetContainers != null)
                {
                    foreach (var container in scene.Page.WidgetContainers)
                    {
                        if (container.Contents?.Widgets == null) continue;
                        foreach (var w in container.Contents.Widgets)
                        {
                            if (w == null || w.Name == "ai-watermark-window") continue;
                            if (aiGeneratedByUuid.TryGetValue(w.Uuid, out bool ai))
                            {
                                w.AiGenerated = ai;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// 为节目片段注入 AI 水印置顶图片窗口（正式发布路径）
        /// </summary>
        /// <param name="playListData">节目片段数据</param>
        /// <param name="mediaList">媒体文件列表</param>
        /// <returns>是否有页面被注入</returns>
        private static bool InjectAiWatermarkOverlay(PlayListData? playListData, DeviceModel? deviceModel, ref List<DesUnit> mediaList)
        {
            // Injection happens only when the feature is on, the device is not a JT device and the
            // device does not report protocol watermark support.
            if (playListData == null || deviceModel == null)
            {
                return false;
            }
            if (!CommonAppConfig.AiWatermarkEnabled)
            {
                return false;
            }
            if (deviceModel.IsJtDevice())
            {
                NLogHelper.LogDebug(LogModuleType.Plan, $"【AI水印】JT设备跳过置顶图片窗口注入 device={deviceModel.Sn}");
                return false;
            }
            if (deviceModel.SFConfig?.ConfigInfo?.PlayManager?.AiWaterMark == true)
            {
                NLogHelper.LogDebug(LogModuleType.Plan, $"【AI水印】设备支持协议水印，跳过置顶图片窗口 device={deviceModel.Sn}");
                return false;
            }
            NLogHelper.LogDebug(LogModuleType.Plan, $"【AI水印】开始注入置顶图片窗口 program={playListData.Name} canvas={playListData.Width}x{playListData.Height}");

            bool injected = false;
            int position = CommonAppConfig.AiWatermarkPosition;
            foreach (var scene in playListData.SceneItems)
            {
                // Only AI-generated widgets inside containers count; a scene with none is left
                // untouched.
                var aiWidgetCount = scene.Page?.WidgetContainers?
                    .SelectMany(c => c.Contents?.Widgets ?? Enumerable.Empty<WidgetData>())
                    .Count(w => w.AiGenerated) ?? 0;
                if (aiWidgetCount == 0)
                {
                    NLogHelper.LogDebug(LogModuleType.Plan, $"【AI水印】场景{scene.Name}无AI素材，跳过");
                    continue;
                }
                NLogHelper.LogDebug(LogModuleType.Plan, $"【AI水印】场景{scene.Name}检测到{aiWidgetCount}个AI素材，准备注入置顶图片窗口");
                // A missing icon, layout or MD5 skips this scene without logging, and later scenes
                // may still be injected.
                var iconPath = AiWatermarkImageGenerator.GetWatermarkIconPath();
                if (string.IsNullOrEmpty(iconPath))
                {
                    continue;
                }
                var layout = AiWatermarkImageGenerator.CreateOverlayLayout((int)playListData.Width, (int)playListData.Height, position);
                if (layout == null)
                {
                    continue;
                }

                var md5 = FileManager.GetMD5WithFilePath(iconPath);
                if (md5 == null)
                {
                    continue;
                }
                var dataSource = md5 + System.IO.Path.GetExtension(iconPath);
                var fileSize = FileManager.GetFileSizeByFilePath(iconPath);
                // The overlay sits one z-order above the highest container in the scene, or at 0
                // on a scene with no containers.
                var zOrder = (scene.Page?.WidgetContainers != null && scene.Page.WidgetContainers.Count > 0)
                    ? scene.Page.WidgetContainers.Max(c => c.ZOrder) + 1
                    : 0;

                // The widget is a one-second always-on picture whose DataSource is the icon MD5
                // plus extension, so Convert_WidgetContainers lists the icon as a resource;
                // AiGenerated is false so it never counts as AI material itself.
                var widget = new WidgetData
                {
                    Uuid = Guid.NewGuid(),
                    Duration = 1000,
                    RepeatCount = 1,
                    DisplayRatio = "ORIGINAL_SIZE",
                    BackgroundColor = "#00000000",
                    Layout = AiWatermarkImageGenerator.CloneLayout(layout),
                    OriginalDataSource = iconPath,
                    FileSize = fileSize,
                    Type = MediaTypeEnum.PICTURE.ToString(),
                    OriginalType = MediaTypeEnum.PICTURE.ToString(),
                    Name = "ai-watermark-window",
                    AiGenerated = false,
                    ZOrder = zOrder,
                    Enable = true,
                    DataSource = dataSource,
                    Constraints = new List<Constraints>
                    {
                        new Constraints
                        {
                            StartTime = "1970-01-01T00:00:00Z+8:00",
                            EndTime = "4012-01-01T23:59:59Z+8:00",
                            Cron = new List<string> { "0 0 0 ? * 1,2,3,4,5,6,7" }
                        }
                    }
                };

                // Container and widget get separate clones of the layout, so editing one does not
                // move the other; the shared name lets the AiGenerated snapshot skip this widget.
                var container = new WidgetContainerData
                {
                    Uuid = Guid.NewGuid(),
                    Name = "ai-watermark-window",
                    ZOrder = zOrder,
                    PCType = 1,
                    Contents = new Contents
                    {
                        Widgets = new System.Collections.ObjectModel.ObservableCollection<WidgetData> { widget }
                    },
                    Layout = AiWatermarkImageGenerator.CloneLayout(layout)
                };
                scene.Page?.WidgetContainers.Add(container);
                NLogHelper.LogDebug(LogModuleType.Plan, $"【AI水印】场景{scene.Name}注入置顶图片窗口 pos={position} image={iconPath}");
                injected = true;
            }
            return injected;
        }

        /// <summary>
        /// 向发布协议的 Planlist 中写入 aiWaterMark 配置（节目片段级水印规则）
        /// </summary>
        /// <param name="planlist">发布协议（需先完成 ConvertPlanlist）</param>
        /// <param name="deviceModel">设备数据（JT 设备不写入）</param>
        /// <param name="isExport">是否导出模式</param>
        /// <param name="isPreview">是否预览模式（预览绕过设备能力判断，visible=true 让预览区保留 AI 水印）</param>
        public static void SetAiWaterMarkConfig(Planlist? planlist, DeviceModel? deviceModel, bool isExport, bool isPreview = false)
        {
            // No planlist, the feature off, or a JT device: AiWaterMark is left as it was.
            if (planlist == null)
            {
                return;
            }
            if (!CommonAppConfig.AiWatermarkEnabled)
            {
                return;
            }
            if (deviceModel?.IsJtDevice() == true)
            {
                return;
            }
            // Visible is true for preview or when the device reports protocol watermark support;
            // otherwise the config is still written, with Visible false.
            bool supportProtocolWatermark = isPreview || deviceModel?.SFConfig?.ConfigInfo?.PlayManager?.AiWaterMark == true;
            bool visible = supportProtocolWatermark;
            planlist.AiWaterMark = new AiWaterMarkConfig
            {
                Position = CommonAppConfig.AiWatermarkPosition,
                Visible = visible
            };
            NLogHelper.LogDebug(LogModuleType.Plan, $"【AI水印】协议写入aiWaterMark isExport={isExport} position={CommonAppConfig.AiWatermarkPosition} visible={visible} isPreview={isPreview}");
        }

        #endregion

        #region RichText转换接口

        /// <summary>
        /// Copies a WPF Run's colors, font and decorations into a TextAttribute; brushes are cast
        /// straight to SolidColorBrush.
        /// </summary>
        private void TodoInline(Run item, ref TextAttribute ta)
        {
            if (item.Background != null)
            {
                // The shadow color follows the background color, while shadows stay disabled with
                // fixed radius and offsets.
                ta.TextInfo.BackgroundColor = ((SolidColorBrush)item.Background).Color.ToString();
                ta.TextInfo.ShadowColor = ta.TextInfo.BackgroundColor;
            }
            else
            {
                // No background brush means fully transparent.
                ta.TextInfo.BackgroundColor = "#00000000";
            }

            if (item.Foreground != null)
            {
                ta.TextInfo.TextColor = ((SolidColorBrush)item.Foreground).Color.ToString();
            }
            ta.TextInfo.ShadowEnable = false;
            ta.TextInfo.ShadowRadius = 10; //固定值
            ta.TextInfo.ShadowDx = 2; //固定值
            ta.TextInfo.ShadowDy = 2; //固定值

            bool underline = false;
            if (item.TextDecorations != null)
            {
                // Any underline decoration sets IsUnderline; other decoration kinds are ignored.
                foreach (var decoration in item.TextDecorations)
                {
                    if (decoration.Location == TextDecorationLocation.Underline)
                    {
                        underline = true;
                    }
                }
            }
            // 将 WPF 字体显示名还原为协议字体名
            var fontFamilyWpfStr = item.FontFamily.ToString();
            string convertedFontFamilyStr = ConvertFontFamilyStr(WpfFontFamilyLoader.RestoreProtocolText(fontFamilyWpfStr));
            // Convert.ToInt32 rounds the size half to even, so 14.5 becomes 14 and 15.5 becomes
            // 16; the style is parsed from the upper-cased WPF style name, so Italic becomes
            // ITALIC.
            ta.TextInfo.Font = new CustomFont()
            {
                Family = new ObservableCollection<string>() { convertedFontFamilyStr },
                Size = System.Convert.ToInt32(item.FontSize),
                Style = (CustomFontStyle)Enum.Parse(typeof(CustomFontStyle), item.FontStyle.ToString().ToUpper()),
                IsUnderline = underline,
            };
            string fontWeight = item.FontWeight.ToString();
            // Bold weight upgrades NORMAL to BOLD and ITALIC to BOLD_ITALIC; weights other than
            // Bold are not carried over.
            if (fontWeight == FontWeights.Bold.ToString() && ta.TextInfo.Font.Style == CustomFontStyle.NORMAL)
            {
                ta.TextInfo.Font.Style = CustomFontStyle.BOLD;
            }
            if (fontWeight == FontWeights.Bold.ToString() && ta.TextInfo.Font.Style == CustomFontStyle.ITALIC)
            {
                ta.TextInfo.Font.Style = CustomFontStyle.BOLD_ITALIC;
            }
        }

        /// <summary>
        /// Applies a TextAttribute back onto a WPF Run: colors are parsed from their strings, and
        /// the font comes from the registered fonts first, otherwise it is loaded from the font
        /// file found for that family.
        /// </summary>
        private void TodoInline(TextAttribute taxtInfo, ref Run run)
        {
            if (taxtInfo.TextInfo.BackgroundColor != null)
            {
                run.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(taxtInfo.TextInfo.BackgroundColor));
            }
            if (taxtInfo.TextInfo.TextColor != null)
            {
                run.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(taxtInfo.TextInfo.TextColor));
            }

            // Only the first family name is used.
            string font = taxtInfo.TextInfo.Font.Family[0];
            if (CustomFontManager.Instance.TryGetRegisteredFont(font, out TerminalFontInfo registeredFontInfo) && registeredFontInfo.FontFamily != null)
            {
                run.FontFamily = registeredFontInfo.FontFamily;
            }
            else
            {
                run.FontFamily = WpfFontFamilyLoader.Create(CustomFontManager.Instance.GetFontPathV2(font), font);
            }
            run.FontSize = taxtInfo.TextInfo.Font.Size;
            if (taxtInfo.TextInfo.Font.IsUnderline)
            {
                run.TextDecorations.Add(new TextDecoration() { Location = TextDecorationLocation.Underline });
            }
            // BOLD, ITALIC and BOLD_ITALIC set weight and style; NORMAL leaves the run's current
            // values.
            switch (taxtInfo.TextInfo.Font.Style)
            {
                case CustomFontStyle.BOLD:
                    run.FontWeight = FontWeights.Bold; break;
                case CustomFontStyle.ITALIC:
                    run.FontStyle = FontStyles.Italic; break;
                case CustomFontStyle.BOLD_ITALIC:
                    run.FontWeight = FontWeights.Bold;
                    run.FontStyle = FontStyles.Italic; break;
                case CustomFontStyle.NORMAL:
                default:
                    break;
            }
        }

        /// <summary>
        /// Each case returns its input unchanged, and so does the default.
        /// </summary>
        private string ConvertFontFamilyStr(string fontStr)
        {
            switch (fontStr)
            {
                case "宋体":
                    return "宋体";
                case "楷体":
                    return "楷体";
                case "微软雅黑":
                    return "微软雅黑";
                default:
                    return fontStr;
            }
        }

        /// <summary>
        /// Turns one paragraph into a Line of segments, appending a new TextAttribute to rti for
        /// every inline, with Key equal to its position in the list.
        /// </summary>
        private Line ConvertParagraphToLine(Paragraph Pitem, ref RichTextInfo rti)
        {

            Line line = new Line();
            foreach (Inline ite in Pitem.Inlines)
            {
               
                TextAttribute ta = new TextAttribute();
                ta.Key = rti.Content.TextAttributes.Count;
                rti.Content.TextAttributes.Add(ta);
                Seg seg = new Seg();
                
                // For a Span only its direct Run children are read, and with several runs the last
                // one sets both the text and the attribute.
                if (ite is Run)
                {
                    seg.Content = ((Run)ite).Text;
                    TodoInline((Run)ite, ref ta);
                }
                else if (ite is Span)
                {
                    foreach (Inline xIte in ((Span)ite).Inlines)
                    {
                        if (xIte is Run)
                        {
                            seg.Content = ((Run)xIte).Text;
                            TodoInline((Run)xIte, ref ta);
                        }
                    }
                }

                // A segment points at the first attribute when the inline has no brush of its own
                // and its font matches the first attribute's family, size, style and underline;
                // otherwise it points at its own new attribute, which is appended either way.
                if (ite.Background == null && ite.Foreground == null &&
                    ta.TextInfo.Font.Family == rti.Content.TextAttributes[0].TextInfo.Font.Family &&
                    ta.TextInfo.Font.Size == rti.Content.TextAttributes[0].TextInfo.Font.Size &&
                    ta.TextInfo.Font.Style == rti.Content.TextAttributes[0].TextInfo.Font.Style &&
                    ta.TextInfo.Font.IsUnderline == rti.Content.TextAttributes[0].TextInfo.Font.IsUnderline)
                {
                    seg.AttributeKey = rti.Content.TextAttributes[0].Key;
                    line.Segs.Add(seg);
                }
                else
                {
                    seg.AttributeKey = ta.Key;
                    line.Segs.Add(seg);
                }
            }

            return line;
        }

        public Action<RichTextInfo> RichTextCallback { get; set; }

        /// <summary>
        /// Returns the metadata to publish and may change the widget's Type: office widgets outside
        /// export become a PictureList of page images, database widgets become TABLE, and every
        /// other type returns its Metadata as is.
        /// </summary>
        public object ConvertMetadata(WidgetData wm, bool isExport = false)
        {
            var metadata = wm.Metadata;
            if (wm.Type == MediaTypeEnum.OfficeControl.ToString() && !isExport)//PPT
            {
                OfficeData? officeData = wm.GetMetadata<OfficeData>();
                if (officeData == null)
                {
                    NLogHelper.LogError(LogModuleType.Publish, "GetMetadata == null", null);
                    return null;
                }
                // Guid, scroll and twinkle settings are assigned by reference from the office
                // data, so the scroll edits below also change the OfficeData object.
                PictureList pictureListData = new PictureList()
                {
                    Guid = officeData.Guid
                };
                pictureListData.ScrollAttributes = officeData.ScrollAttributes;
                pictureListData.TwinkleAttributes = officeData.TwinkleAttributes;
                if (officeData.OfficeType != OfficeDataType.Excel && officeData.Type == SwitchingType.STATIC)
                {
                    pictureListData.Type = SwitchingType.PAGE_SWITCH;
                }
                //滚动类型统一为向上滚动，开启头尾连接
                //滚动效果
                pictureListData.ScrollAttributes.Effect.MoveType = MoveType.MARQUEE_UP;
                pictureListData.ScrollAttributes.Effect.IsHeadTail = true;
                pictureListData.ScrollAttributes.Effect.HeadTailSpacing = "0";
                NLogHelper.LogDebug(LogModuleType.Publish, $"Office转换开始，窗口 {wm.Name} (UUID: {wm.Uuid})，媒体播放时长: {wm.Duration}毫秒，每页时长: {officeData.OnePageDuration}毫秒，图片数量: {officeData.ImagePaths?.Count ?? 0}，类型: {officeData.Type}");
                var index = 0;
                // Each page image becomes a picture item named by its MD5, numbered from 1,
                // lasting OnePageDuration with the office in-animation; 3 pages at 5000 ms log a
                // total of 15000 ms.
                foreach (var item in officeData.ImagePaths)
                {
                    index++;
                    var md5 = FileManager.GetMD5WithFilePath(item);
                    PictureItem tmpPictureItem = new PictureItem
                    {
                        OriginalDataSource = item,
                        DataSource = md5 + Path.GetExtension(item),
                        Duration = officeData.OnePageDuration,
                        InAnimation = new Animation
                        {
                            Type = officeData.InAnimationType,
                            Duration = officeData.InAnimationDuration
                        },
                        IsEnable = true,
                        Id = index
                    };
                    pictureListData.PictureListSource.Add(tmpPictureItem);
                    //静止图片需要修改演示方式及演示时长
                    if (officeData.Type == SwitchingType.STATIC)
                    {
                        // Static mode keeps only the first page, shown for the whole widget
                        // duration with no in-animation.
                        tmpPictureItem.Duration = wm.Duration;
                        tmpPictureItem.InAnimation.Type = 0; // 使用NONE类型
                        NLogHelper.LogDebug(LogModuleType.Publish, $"Office静止模式：只添加1张图片，每页媒体播放时长设置为: {wm.Duration}毫秒，窗口播放时长: {wm.Duration}毫秒");
                        break;
                    }
                }
                
                long totalWindowPlayDuration = 0;
                foreach (var picItem in pictureListData.PictureListSource)
                {
                    totalWindowPlayDuration += picItem.Duration;
                }
                NLogHelper.LogDebug(LogModuleType.Publish, $"Office转换完成，图片数量: {pictureListData.PictureListSource.Count}，每页媒体播放时长: {(pictureListData.PictureListSource.Count > 0 ? pictureListData.PictureListSource[0].Duration : 0)}毫秒，窗口播放时长: {totalWindowPlayDuration}毫秒");
                
                // Type, image type, office type and fixed rows are copied last; OriginalType keeps
                // OfficeControl so later lookups still know the source type.
                pictureListData.Type = officeData.Type;
                pictureListData.ImageType = officeData.ImageType;
                pictureListData.OfficeType = officeData.OfficeType;
                pictureListData.FixedRows = officeData.FixedRows;
                wm.OriginalType = wm.Type;
                wm.Type = MediaTypeEnum.PICTURE_GROUP.ToString();
                return pictureListData;
            }
            else if (wm.Type == MediaTypeEnum.DATABASE.ToString())
            {
                // Database widgets are published as TABLE with DATABASE in OriginalType; their
                // metadata comes back unchanged.
                wm.OriginalType = wm.Type;
                wm.Type = MediaTypeEnum.TABLE.ToString();
            }
            return metadata;
        }

        /// <summary>
        /// 点对点图片生成主入口
        /// 扫描所有ARCH_TEXT窗口，批量渲染生成对应分辨率的图片，
        /// 再将存在点对点图片的文本/炫彩字窗口转换为图片组。
        /// </summary>
        /// <param name="playListModel">节目数据</param>
        /// <param name="deviceModel">设备数据</param>
        /// <param name="cancellationToken">取消令牌</param>
        /// <returns></returns>
        public void PointToPointConverter(PlayListData playListModel, DeviceModel deviceModel, 
            CancellationToken cancellationToken = default, string? batchId = null)
        {
            // Null inputs log a warning and return without throwing.
            if (playListModel == null || deviceModel == null)
            {
                NLogHelper.LogWarn(LogModuleType.Publish, "[P2P-GrabText] PointToPointConverter 跳过：playListModel或deviceModel为null");
                return;
            }

            // Cancellation is checked once before any work; later checks are left to the image
            // generator and the batch coordinator.
            cancellationToken.ThrowIfCancellationRequested();

            // Point-to-point means the program size, truncated to int, equals the device size:
            // 1920.6 by 1080 on a 1920 by 1080 device qualifies; anything else skips rendering and
            // conversion.
            bool programSameAsDevice = (int)playListModel.Width == deviceModel.Width && (int)playListModel.Height == deviceModel.Height;
            var snForLog = deviceModel.Sn ?? "Unknown";
            NLogHelper.LogInfo(LogModuleType.Publish, $"[P2P-GrabText] PointToPointConverter 进入 SN={snForLog} Program={playListModel.Width}x{playListModel.Height} Device={deviceModel.Width}x{deviceModel.Height} IsP2P={programSameAsDevice} IsJt={playListModel.ProgramType.IsJtProgram()} SceneCount={playListModel.SceneItems?.Count ?? 0}");
            if (!playListModel.ProgramType.IsJtProgram() && programSameAsDevice && playListModel.SceneItems != null)
            {
                // Collection pass: queues one render job per eligible rich text widget inside a
                // container, with its output path in the text image cache.
                var batchList = new List<(string type, Guid widgetUuid, string outputPath, string contentJson)>();
                // 收集本批次文本渲染需要读取的非系统字体文件
                var usedFontFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                int skippedScroll = 0;
                int skippedAntialiasing = 0;
                int skippedMetaNull = 0;
                foreach (var scene in playListModel.SceneItems)
                {
                    if (scene.Page?.WidgetContainers == null || scene.Page.WidgetContainers.Count == 0)
                    {
                        continue;
                    }
                    foreach (var wc in scene.Page.WidgetContainers)
                    {
                        if (wc.Contents?.Widgets == null || wc.Contents.Widgets.Count == 0)
                        {
                            continue;
                        }
                        foreach (var wm in wc.Contents.Widgets)
                        {
                            if (wm.Type == MediaTypeEnum.ARCH_TEXT.ToString())
                            {
                                // Rich text without metadata, with scroll display or with
                                // TextAntialiasing is counted and skipped;
                                // CheckRichTextAndConverter applies the same three rules again.
                                var richTextInfo = wm.GetMetadata<RichTextInfo>();
                                if (richTextInfo == null)
                                {
                                    skippedMetaNull++;
                                    NLogHelper.LogWarn(LogModuleType.Publish, $"[P2P-GrabText] 收集跳过 ARCH_TEXT Metadata为空 SN={snForLog} Uuid={wm.Uuid}");
                                    continue;
                                }
                                var style = richTextInfo.Content?.DisplayStyle?.Type;
                                if (style == SwitchingType.SCROLL)
                                {
                                    skippedScroll++;
                                    NLogHelper.LogInfo(LogModuleType.Publish, $"[P2P-GrabText] 收集跳过 ARCH_TEXT 滚动 SN={snForLog} Uuid={wm.Uuid}");
                                    continue;
                                }
                                if (richTextInfo.TextAntialiasing)
                                {
                                    skippedAntialiasing++;
                                    NLogHelper.LogInfo(LogModuleType.Publish, $"[P2P-GrabText] 收集跳过 ARCH_TEXT 锐利化 SN={snForLog} Uuid={wm.Uuid}");
                                    continue;
                                }

                                var outputPath = CommonFolderHelper.GetTextImagesCachePath($"{wm.Uuid}.png", wm.Uuid.ToString());
                                try
                                {
                                    // A failure while building the capture content only drops this
                                    // widget; the rest of the batch still renders.
                                    var captureLayout = GrabTextCaptureLayoutResolver.Resolve(wc, wm);
                                    var contentJson = RichTextCaptureContentBuilder.Build(wm, richTextInfo, captureLayout);
                                    batchList.Add(("ARCH_TEXT", wm.Uuid, outputPath, contentJson));
                                    // Fonts are gathered only for widgets that made it into the
                                    // batch.
                                    CollectGrabTextFontFiles(richTextInfo.Content, usedFontFiles, snForLog, wm.Uuid);
                                    NLogHelper.LogInfo(LogModuleType.Publish, $"[P2P-GrabText] 收集入队 ARCH_TEXT SN={snForLog} Uuid={wm.Uuid} Output={outputPath} CaptureLayout={captureLayout?.width}x{captureLayout?.height} ContentJsonLen={contentJson.Length} CacheExists={PointToPointImageGenerator.HasGrabTextCache(outputPath)}");
                                }
                                catch (Exception ex)
                                {
                                    NLogHelper.LogError(LogModuleType.Publish, $"[P2P-GrabText] ContentJson 构建失败 ARCH_TEXT Uuid={wm.Uuid} SN={snForLog}", ex);
                                }
                            }
                        }
                    }
                }
                NLogHelper.LogInfo(LogModuleType.Publish, $"[P2P-GrabText] 收集完成 SN={snForLog} BatchCount={batchList.Count} SkipScroll={skippedScroll} SkipAntialiasing={skippedAntialiasing} SkipMetaNull={skippedMetaNull} BatchId={(string.IsNullOrEmpty(batchId) ? "(none)" : batchId)}");
                if (batchList.Count > 0)
                {
                    // With a batch id, calls sharing the same batch id and program Uuid render
                    // once: the first caller leads and runs the capture, the others wait on the
                    // same key.
                    if (!string.IsNullOrEmpty(batchId))
                    {
                        // 同一批次只由第一个进入的线程（Leader）执行渲染，其余线程等待 Leader 完成
                        var batchKey = BatchGrabCoordinator.MakeKey(batchId, playListModel.Uuid);
                        if (BatchGrabCoordinator.Shared.TryBegin(batchKey, out var ev))
                        {
                            // Complete runs in finally, so waiting callers are released even when
                            // the capture throws or is cancelled.
                            try
                            {
                                NLogHelper.LogInfo(LogModuleType.Publish, $"[P2P-GrabText] BatchGrab Leader SN={snForLog} key={batchKey} count={batchList.Count}");
                                _pointToPointImageGenerator.CaptureBatch(batchList, snForLog, cancellationToken, usedFontFiles);
                            }
                            finally
                            {
                                BatchGrabCoordinator.Shared.Complete(batchKey);
                            }
                        }
                        else
                        {
                            NLogHelper.LogInfo(LogModuleType.Publish, $"[P2P-GrabText] BatchGrab Follower wait SN={snForLog} key={batchKey}");
                            // Followers pass the token into the wait and do no rendering of their
                            // own.
                            BatchGrabCoordinator.Shared.Wait(batchKey, cancellationToken);
                        }
                    }
                    else
                    {
                        _pointToPointImageGenerator.CaptureBatch(batchList, snForLog, cancellationToken, usedFontFiles);
                    }
                }

                // Conversion pass: runs even when the batch was empty; each widget is converted
                // only if a cached image is found for it.
                int archChecked = 0;
                int colorfulChecked = 0;
                foreach (var scene in playListModel.SceneItems)
                {
                    if (scene.Page?.WidgetContainers == null || scene.Page.WidgetContainers.Count == 0)
                    {
                        continue;
                    }
                    foreach (var wc in scene.Page.WidgetContainers)
                    {
                        if (wc.Contents?.Widgets == null || wc.Contents.Widgets.Count == 0)
                        {
                            continue;
                        }
                        foreach (var wm in wc.Contents.Widgets)
                        {
                            // OriginalType is set to the current type for every widget, before
                            // text widgets may be renamed to PICTURE_GROUP.
                            wm.OriginalType = wm.Type;
                            if (wm.Type == MediaTypeEnum.ARCH_TEXT.ToString())
                            {
                                archChecked++;
                                CheckRichTextAndConverter(wm, snForLog);
                            }
                            else if (wm.Type == MediaTypeEnum.COLORFUL_TEXT.ToString())
                            {
                                // Colorful text is never queued for rendering above, but it is
                                // still converted when its cache folder already holds an image.
                                colorfulChecked++;
                                CheckColorfulTextAndConverter(wm, snForLog);
                            }
                        }
                    }
                }
                NLogHelper.LogInfo(LogModuleType.Publish, $"[P2P-GrabText] PointToPointConverter 结束 SN={snForLog} CheckedARCH_TEXT={archChecked} CheckedCOLORFUL_TEXT={colorfulChecked}");
            }
            else
            {
                NLogHelper.LogInfo(LogModuleType.Publish, $"[P2P-GrabText] PointToPointConverter 不进入生图 SN={snForLog} 原因={(playListModel.ProgramType.IsJtProgram() ? "JT节目" : (!programSameAsDevice ? "非点对点分辨率" : "SceneItems为空"))}");
            }
        }

        /// <summary>
        /// 系统字体目录
        /// </summary>
        private static readonly string SystemFontsDirectory =
            Environment.GetFolderPath(Environment.SpecialFolder.Fonts);

        /// <summary>
        /// 收集文本渲染所需的字体文件路径（去重），系统字体目录下的字体不收集
        /// </summary>
        private static void CollectGrabTextFontFiles(RichTextContent? content, HashSet<string> fontFiles, string sn, Guid widgetUuid)
        {
            // Paths under the system fonts folder are skipped and the rest go into a
            // case-insensitive set; errors become warnings, so one widget's font problem does not
            // stop the batch.
            if (content == null) return;
            try
            {
                var families = RichTextContentHelper.GetAllExistFontPath(content);
                foreach (var item in families)
                {
                    var path = item?.FontPath;
                    if (string.IsNullOrWhiteSpace(path)) continue;
                    // 系统字体目录下的字体无需收集
                    if (!string.IsNullOrEmpty(SystemFontsDirectory)
                        && path.StartsWith(SystemFontsDirectory, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    fontFiles.Add(path);
                }
            }
            catch (Exception ex)
            {
                NLogHelper.LogWarn(LogModuleType.Publish, $"[P2P-GrabText] 收集文本字体失败 SN={sn} Uuid={widgetUuid}: {ex.Message}");
            }
        }

        /// <summary>
        /// 检查富文本窗口并根据滚动类型判断是否转点对点协议图片
        /// </summary>
        /// <param name="wm"></param>
        private void CheckRichTextAndConverter(WidgetData wm, string sn)
        {
            // Re-checks type, metadata, scroll and antialiasing; any failure leaves the widget as
            // ARCH_TEXT.
            if (wm.Type != MediaTypeEnum.ARCH_TEXT.ToString())
            {
                NLogHelper.LogInfo(LogModuleType.Publish, $"CheckRichTextAndConverter: Widget类型不是ARCH_TEXT，跳过处理，SN={sn}, Uuid={wm.Uuid}, Type={wm.Type}");
                return;
            }
            RichTextInfo? richTextInfo = wm.GetMetadata<RichTextInfo>();
            if (richTextInfo == null)
            {
                NLogHelper.LogInfo(LogModuleType.Publish, $"CheckRichTextAndConverter: RichTextInfo为null，跳过处理，SN={sn}, Uuid={wm.Uuid}");
                return;
            }

            // 滚动类型跳过转换为点对点协议
            if (richTextInfo.Content?.DisplayStyle?.Type == SwitchingType.SCROLL)
            {
                NLogHelper.LogInfo(LogModuleType.Publish, $"CheckRichTextAndConverter: 滚动类型不需要转协议，跳过处理，SN={sn}, Uuid={wm.Uuid}, DisplayStyle.Type={richTextInfo.Content?.DisplayStyle?.Type}");
                return;
            }

            // 开启锐利化跳过转换为点对点协议
            if (richTextInfo.TextAntialiasing)
            {
                NLogHelper.LogInfo(LogModuleType.Publish, $"CheckRichTextAndConverter: 开启锐利化不需要转点对点，跳过处理，SN={sn}, Uuid={wm.Uuid}, TextAntialiasing={richTextInfo.TextAntialiasing}");
                return;
            }

            // 检查点对点图片是否存在
            var requestedPath = Config.CommonFolderHelper.GetTextImagesCachePath($"{wm.Uuid}.png", wm.Uuid.ToString());
            // The widget converts only when ResolvePrimaryCachePath finds a cached image for the
            // requested path; null means there is none.
            var pointImagePath = PointToPointImageGenerator.ResolvePrimaryCachePath(requestedPath);
            NLogHelper.LogInfo(LogModuleType.Publish,
                $"[P2P-GrabText] CheckRichTextAndConverter 开始 SN={sn} Uuid={wm.Uuid} DisplayStyle.Type={richTextInfo.Content?.DisplayStyle?.Type} Requested={requestedPath} Primary={pointImagePath} CacheExists={pointImagePath != null}");
            if (pointImagePath == null)
            {
                NLogHelper.LogWarn(LogModuleType.Publish, $"[P2P-GrabText] CheckRichTextAndConverter 点对点图片不存在，保持ARCH_TEXT SN={sn} Uuid={wm.Uuid}");
                return;
            }

            // 获取图片路径列表
            List<string> imagePaths = new List<string>();

            // 判断是否为单张图片（STATIC类型）
            if (richTextInfo.Content?.DisplayStyle?.Type == SwitchingType.STATIC)
            {
                // STATIC text uses only the primary image.
                imagePaths.Add(pointImagePath);
                NLogHelper.LogInfo(LogModuleType.Publish, $"CheckRichTextAndConverter: STATIC类型，添加单张图片，SN={sn}, Uuid={wm.Uuid}, path={pointImagePath}, imagePaths.Count={imagePaths.Count}");
            }
            else
            {
                // 非STATIC类型，从缓存目录获取多张图片
                var fileInfo = new System.IO.FileInfo(requestedPath);
                // Other display styles take every cached image in the folder of the requested
                // path, as collected by PointToPointImageGenerator.
                var cacheDir = fileInfo.Directory;
                if (cacheDir == null || !FileHelper.IsExistDirectory(cacheDir.FullName))
                {
                    NLogHelper.LogInfo(LogModuleType.Publish, $"CheckRichTextAndConverter: 点对点图片 cacheDir == null, SN={sn}, Uuid={wm.Uuid}, cacheDir={cacheDir?.FullName ?? "null"}");
                    return;
                }
                var getResult = GetCacheImageResult(cacheDir.FullName, out imagePaths, sn);
                NLogHelper.LogInfo(LogModuleType.Publish, $"CheckRichTextAndConverter: 非STATIC类型，GetCacheImageResult返回={getResult}, SN={sn}, Uuid={wm.Uuid}, cacheDir={cacheDir.FullName}, imagePaths.Count={imagePaths.Count}");
            }

            // An empty list still goes on to conversion, giving a picture group with no pictures.
            if (imagePaths == null || imagePaths.Count == 0)
            {
                NLogHelper.LogInfo(LogModuleType.Publish, $"CheckRichTextAndConverter: 警告！imagePaths为空，但即将转换为PICTURE_GROUP, SN={sn}, Uuid={wm.Uuid}, DisplayStyle.Type={richTextInfo.Content?.DisplayStyle?.Type}");
            }
            else
            {
                NLogHelper.LogInfo(LogModuleType.Publish, $"CheckRichTextAndConverter: 准备转换为PICTURE_GROUP, SN={sn}, Uuid={wm.Uuid}, imagePaths.Count={imagePaths.Count}");
            }

            // 存在对应的点对点图片，转换为协议图片
            wm.OriginalType = wm.Type;
            wm.Type = MediaTypeEnum.PICTURE_GROUP.ToString();
            NLogHelper.LogInfo(LogModuleType.Publish, $"[P2P-GrabText] CheckRichTextAndConverter 已替换为PICTURE_GROUP SN={sn} Uuid={wm.Uuid} imageCount={imagePaths?.Count ?? 0}");

            // Page switch attributes, when present, give each image its RemainDuration and
            // in-animation.
            ConvertToPictureGroup(
                richTextInfo,
                imagePaths,
                wm.Duration,
                richTextInfo.Content?.DisplayStyle?.PageSwitchAttributes,
                sn);
        }

        /// <summary>
        /// 转换为图片组的通用方法
        /// </summary>
        private static void ConvertToPictureGroup(
            RichTextInfo richTextInfo,
            List<string> imagePaths,
            long widgetDuration,
            Brireria.Core.Program.Models.JsonModel.RichText.PageSwitchAttributes? pageSwitchAttributes,
            string sn)
        {
            NLogHelper.LogInfo(LogModuleType.Publish, $"ConvertToPictureGroup: 开始转换，SN={sn}, imagePaths={(imagePaths == null ? "null" : imagePaths.Count.ToString())}, widgetDuration={widgetDuration}, pageSwitchAttributes={(pageSwitchAttributes == null ? "null" : "not null")}");
            
            if (imagePaths == null || imagePaths.Count == 0)
            {
                NLogHelper.LogInfo(LogModuleType.Publish, $"ConvertToPictureGroup: 错误！imagePaths为空或null，无法转换为图片组，将创建空的PictureListSource，SN={sn}");
            }
            else
            {
                NLogHelper.LogInfo(LogModuleType.Publish, $"ConvertToPictureGroup: imagePaths详情，SN={sn}, Count={imagePaths.Count}");
                for (int i = 0; i < imagePaths.Count && i < 5; i++)
                {
                    NLogHelper.LogInfo(LogModuleType.Publish, $"ConvertToPictureGroup: imagePaths[{i}]={imagePaths[i]}, SN={sn}");
                }
                if (imagePaths.Count > 5)
                {
                    NLogHelper.LogInfo(LogModuleType.Publish, $"ConvertToPictureGroup: ... 还有{imagePaths.Count - 5}个图片路径未列出，SN={sn}");
                }
            }
            
            // Any existing picture list is replaced.
            richTextInfo.PictureListSource = new ObservableCollection<PictureItem>();
            long onePageDuration = widgetDuration;  // 默认单图片时长 = 部件时长（静态模式）
            long inAnimationDuration = 0;
            int inAnimationType = 0;

            // With page switch attributes the group becomes PAGE_SWITCH and each image lasts
            // RemainDuration; without them it becomes STATIC and each image lasts the widget
            // duration. Example: 4 images at RemainDuration 3000 log a window time of 12000.
            if (pageSwitchAttributes != null)
            {
                // 翻页类型：使用页面切换属性
                richTextInfo.Type = SwitchingType.PAGE_SWITCH;
                inAnimationDuration = pageSwitchAttributes.InAnimation.Duration;
                inAnimationType = pageSwitchAttributes.InAnimation.Type;
                // 每页媒体播放时长 = PageSwitchAttributes.RemainDuration（每页停留时长）
                onePageDuration = pageSwitchAttributes.RemainDuration;
                NLogHelper.LogDebug(LogModuleType.Publish, $"使用页面切换属性，每页媒体播放时长: {onePageDuration}毫秒（来自RemainDuration），原媒体播放时长: {widgetDuration}毫秒");
                NLogHelper.LogInfo(LogModuleType.Publish, $"ConvertToPictureGroup: PAGE_SWITCH模式，SN={sn}, onePageDuration={onePageDuration}, inAnimationDuration={inAnimationDuration}, inAnimationType={inAnimationType}");
            }
            else
            {
                // 静态类型：单图片
                richTextInfo.Type = SwitchingType.STATIC;
                NLogHelper.LogDebug(LogModuleType.Publish, $"使用静态模式，每页媒体播放时长: {onePageDuration}毫秒（等于原媒体播放时长）");
            }

            // 添加所有图片到PictureListSource
            int index = 0;
            // Images are numbered from 1 and named by MD5 plus extension, the same naming the
            // resource collectors use.
            foreach (var imagePath in imagePaths)
            {
                index++;
                var md5 = FileManager.GetMD5WithFilePath(imagePath);
                PictureItem item = new PictureItem()
                {
                    OriginalDataSource = imagePath,
                    DataSource = md5 + Path.GetExtension(imagePath),
                    Duration = onePageDuration,
                    InAnimation = new Animation()
                    {
                        Type = inAnimationType,
                        Duration = inAnimationDuration
                    },
                    IsEnable = true,
                    Id = index
                };
                richTextInfo.PictureListSource.Add(item);
            }

            // 计算窗口播放时长：n × 每页媒体播放时长
            long windowPlayDuration = onePageDuration * richTextInfo.PictureListSource.Count;
            NLogHelper.LogDebug(LogModuleType.Publish, $"文本转图片组完成，图片数量: {richTextInfo.PictureListSource.Count}，每页媒体播放时长: {onePageDuration}毫秒，窗口播放时长: {windowPlayDuration}毫秒");
        }

        /// <summary>
        /// 检查炫彩字窗口并转换为图片
        /// </summary>
        private void CheckColorfulTextAndConverter(WidgetData wm, string sn)
        {
            // Skips widgets that are not colorful text, have no metadata or scroll, comparing
            // ContentInfo.Type as a string.
            if (wm.Type != MediaTypeEnum.COLORFUL_TEXT.ToString())
            {
                NLogHelper.LogInfo(LogModuleType.Publish, $"[P2P-GrabText] CheckColorfulTextAndConverter 类型非COLORFUL_TEXT，跳过 SN={sn} Uuid={wm.Uuid} Type={wm.Type}");
                return;
            }
            ColorfulTextMediaInfo? colorfulTextMediaInfo = wm.GetMetadata<ColorfulTextMediaInfo>();
            if (colorfulTextMediaInfo == null)
            {
                NLogHelper.LogWarn(LogModuleType.Publish, $"[P2P-GrabText] CheckColorfulTextAndConverter Metadata为空 SN={sn} Uuid={wm.Uuid}");
                return;
            }
            // 滚动类型跳过
            if (colorfulTextMediaInfo.ContentInfo?.Type == SwitchingType.SCROLL.ToString())
            {
                NLogHelper.LogInfo(LogModuleType.Publish, $"[P2P-GrabText] CheckColorfulTextAndConverter 滚动跳过 SN={sn} Uuid={wm.Uuid}");
                return;
            }

            // 检查点对点图片是否存在
            var requestedPath = Config.CommonFolderHelper.GetColorfulTextImagesCachePath($"{wm.Uuid}.png", wm.Uuid.ToString());
            var pointImagePath = PointToPointImageGenerator.ResolvePrimaryCachePath(requestedPath);
            NLogHelper.LogInfo(LogModuleType.Publish, $"[P2P-GrabText] CheckColorfulTextAndConverter 开始 SN={sn} Uuid={wm.Uuid} Type={colorfulTextMediaInfo.ContentInfo?.Type} Requested={requestedPath} Primary={pointImagePath} CacheExists={pointImagePath != null}");
            // Without a cached image the widget stays COLORFUL_TEXT.
            if (pointImagePath == null)
            {
                NLogHelper.LogWarn(LogModuleType.Publish, $"[P2P-GrabText] CheckColorfulTextAndConverter 点对点图片不存在，保持COLORFUL_TEXT SN={sn} Uuid={wm.Uuid}");
                return;
            }

            // 获取图片路径列表
            List<string> imagePaths = new List<string>();

            // 判断是否为单张图片（STATIC类型）
            if (colorfulTextMediaInfo.ContentInfo?.Type == SwitchingType.STATIC.ToString())
            {
                imagePaths.Add(pointImagePath);
                NLogHelper.LogInfo(LogModuleType.Publish, $"[P2P-GrabText] CheckColorfulTextAndConverter STATIC 单图 SN={sn} Uuid={wm.Uuid} path={pointImagePath}");
            }
            else
            {
                // 非STATIC类型，从缓存目录获取多张图片
                var fileInfo = new System.IO.FileInfo(requestedPath);
                var cacheDir = fileInfo.Directory;
                if (cacheDir == null || !FileHelper.IsExistDirectory(cacheDir.FullName))
                {
                    NLogHelper.LogInfo(LogModuleType.Publish, $"[P2P-GrabText] CheckColorfulTextAndConverter cacheDir无效 SN={sn} Uuid={wm.Uuid}");
                    return;
                }
                // The boolean result is not checked; an empty list still converts.
                GetCacheImageResult(cacheDir.FullName, out imagePaths, sn);
                NLogHelper.LogInfo(LogModuleType.Publish, $"[P2P-GrabText] CheckColorfulTextAndConverter 翻页多图 SN={sn} Uuid={wm.Uuid} imageCount={imagePaths?.Count ?? 0} dir={cacheDir.FullName}");
            }

            // 存在对应的点对点图片，转换为协议图片
            wm.OriginalType = wm.Type;
            wm.Type = MediaTypeEnum.PICTURE_GROUP.ToString();
            NLogHelper.LogInfo(LogModuleType.Publish, $"[P2P-GrabText] CheckColorfulTextAndConverter 已替换为PICTURE_GROUP SN={sn} Uuid={wm.Uuid} imageCount={imagePaths?.Count ?? 0}");

            // 将炫彩字转换为图片组
            ConvertColorfulTextToPictureGroup(colorfulTextMediaInfo, imagePaths, wm.Duration);
        }

        /// <summary>
        /// 将炫彩字转换为图片组
        /// </summary>
        /// <param name="colorfulTextInfo">炫彩字信息</param>
        /// <param name="imagePaths">图片路径列表</param>
        /// <param name="widgetDuration">部件时长</param>
        private static void ConvertColorfulTextToPictureGroup(ColorfulTextMediaInfo colorfulTextInfo, List<string> imagePaths, long widgetDuration)
        {
            NLogHelper.LogDebug(LogModuleType.Publish, $"开始转换炫彩字为图片组，媒体播放时长: {widgetDuration}毫秒，图片数量: {imagePaths?.Count ?? 0}");
            
            // Twinkle settings are copied up from the content info, so the picture group carries
            // them.
            colorfulTextInfo.TwinkleAttributes = colorfulTextInfo.ContentInfo.TwinkleAttributes;
            
            // 初始化图片组
            colorfulTextInfo.PictureListSource = new ObservableCollection<PictureItem>();

            // There is no page switch timing here: every image lasts the full widget duration, so
            // three images of a 10000 ms widget log 30000.
            long onePageDuration = widgetDuration;  // 单图片时长 = 部件时长

            // 添加所有图片到PictureListSource
            int index = 0;
            foreach (var imagePath in imagePaths)
            {
                index++;
                var md5 = FileManager.GetMD5WithFilePath(imagePath);
                PictureItem item = new PictureItem()
                {
                    OriginalDataSource = imagePath,
                    DataSource = md5 + Path.GetExtension(imagePath),
                    Duration = onePageDuration,
                    IsEnable = true,
                    Id = index
                };
                colorfulTextInfo.PictureListSource.Add(item);
            }

            // 计算窗口播放时长
            long windowPlayDuration = onePageDuration * colorfulTextInfo.PictureListSource.Count;
            NLogHelper.LogDebug(LogModuleType.Publish, $"炫彩字转图片组完成，图片数量: {colorfulTextInfo.PictureListSource.Count}，每页媒体播放时长: {onePageDuration}毫秒，窗口播放时长: {windowPlayDuration}毫秒");
        }

        /// <summary>
        /// 获取缓存图片结果
        /// </summary>
        private static bool GetCacheImageResult(string outPath, out List<string> outputImages, string sn)
        {
            NLogHelper.LogInfo(LogModuleType.Publish, $"GetCacheImageResult: 开始获取缓存图片，SN={sn}, outPath={outPath}");

            // The result is true only when at least one cached image was found.
            outputImages = PointToPointImageGenerator.CollectCacheImagePaths(outPath);

            bool result = outputImages.Count > 0;
            NLogHelper.LogInfo(LogModuleType.Publish, $"GetCacheImageResult: 处理完成，SN={sn}, 有效图片数={outputImages.Count}, 返回结果={result}");
            return result;
        }

        /// <summary>
        /// 判断是否为超长屏节目
        /// 超长屏：节目宽度大于设备最大宽度
        /// </summary>
        /// <param name="playListModel">节目数据</param>
        /// <param name="deviceModel">设备数据</param>
        /// <returns>true：超长屏；false：否</returns>
        public static bool IsLongScreenProgram(PlayListData? playListModel, DeviceModel? deviceModel)
        {
            // A null device is never long-screen; a 5760-wide program on a device with MaxWidth
            // 3840 is.
            return deviceModel == null ? false : (playListModel.Width > deviceModel.MaxWidth);
        }

        #endregion
    }
}
