/*
 * Keeps programs (play lists) and their pages by reading and writing them through the
 * PlayListManager singleton, where each page is a SceneData in SceneItems. It also holds the
 * currently selected device's play repository, which is used for sync-progress queries. Page edits
 * follow one pattern: fetch the play list by uuid, change its SceneItems in memory, then write the
 * whole play list back through UpdatePlayList. Lookups by uuid and full updates take the
 * instance's _lock. AddNewPage holds that lock around both steps, and this works because C#
 * monitors are re-entrant on the same thread. A device must be set with a SetDeviceModel overload
 * before GetSyncPlay does anything.
 */
using BLL.Program;
using Config;
using brireria.Core.Device;
using brireria.Core.Device.Control.Play;
using Brireria.Core.Device.DAL.DBModel;
using brireria.Core.Device.Model.Device;
using brireria.Core.Device.Model.Protocol;
using Brireria.Base.Log;
using Brireria.Base.Utils.Helper;
using Brireria.Bll.Model.Device;
using Brireria.Core.Program;
using Brireria.Core.Program.Models.Enums;
using Brireria.Core.Program.Model.Data;
using Brireria.Core.Program.Models;
using System.Linq;
using System;
using System.IO;
using System.Collections.Generic;
using Brireria.Base.Utils.Models;

namespace BLL.Program
{
    public class PlayListService : NormalSingleton<PlayListService>
    {
        /// <summary>
        /// Null until a SetDeviceModel overload runs. Until then GetSyncPlay does nothing, and its
        /// callback is not invoked.
        /// </summary>
        private IPlayRepository? _playRepository;
        public DeviceModel? DeviceModel { get; set; }
        /// <summary>
        /// Guards uuid lookups and whole-play-list writes. AddNewPage takes this lock around both,
        /// and the nested locks in GetPlayListDataByUuid and UpdatePlayList re-enter it on the same
        /// thread without blocking.
        /// </summary>
        private readonly object _lock = new object();

        public void SetDeviceModel(TreeItemModel treeItemModel)
        {
            // Only device nodes change the selection. Any other tree item leaves DeviceModel and
            // the repository as they were.
            if (treeItemModel is TreeDeviceItemModel item)
            {
                NLogHelper.LogInfo("PlayListService设置设备：" + item.Name);
                DeviceModel = item.DeviceModel;
                // A new repository set is built for each selection, so _playRepository always
                // targets the device that was just set.
                DeviceControlRepositories deviceControlRepositories = new DeviceControlRepositories(DeviceModel);
                _playRepository = deviceControlRepositories.PlayRepository;
            }
        }

        public void SetDeviceModel(DeviceModel deviceModel)
        {
            // Works like the tree overload but has no type check. A null deviceModel throws at
            // this log line before any state changes.
            NLogHelper.LogInfo("PlayListService设置设备：" + deviceModel.Sn);
            DeviceModel = deviceModel;
            DeviceControlRepositories deviceControlRepositories = new DeviceControlRepositories(DeviceModel);
            _playRepository = deviceControlRepositories.PlayRepository;
        }

        /// <summary>
        /// 拿到同步的播放进度
        /// </summary>
        /// <param name="onResult"></param>
        public void GetSyncPlay(Action<ResultData<SyncPlay>> onResult)
        {
            // The null-conditional call means nothing is called back while no device has been set.
            _playRepository?.GetSyncPlay(onResult);
        }

        /// <summary>
        /// 从左上角菜单「立即新建节目」请求主窗口导航到节目页（与节目页「新建」一致）
        /// </summary>
        public Action? NavigateToProgram { get; set; }

        public List<PlayListData>? GetPlayListDatas()
        {
            // Returns null when the manager instance is null, so callers must handle both null and
            // an empty list.
            return NormalSingleton<PlayListManager>.Instance?.QueryPlayLists();
        }

        public List<PlayListData>? GetPlayListDatasByProgramType(ProgramType programType)
        {
            return NormalSingleton<PlayListManager>.Instance?.QueryPlayListsByProgramType(programType);
        }

        public List<PlayListData>? GetPlayListMetaListByProgramType(ProgramType programType)
        {
            return NormalSingleton<PlayListManager>.Instance?.QueryPlayListMetaList(programType);
        }

        /// <summary>
        /// 根据uuid拿到播放列表
        /// </summary>
        /// <param name="uuid"></param>
        /// <returns></returns>
        public PlayListData? GetPlayListDataByUuid(string uuid)
        {
            // Shares its lock with UpdatePlayList, so a lookup cannot run while another thread is
            // writing through this service.
            lock (_lock)
            {
                return NormalSingleton<PlayListManager>.Instance?.QueryPlayList(uuid);
            }
        }

        public bool AddPlayList(PlayListData data)
        {
            return NormalSingleton<PlayListManager>.Instance.AddPlayList(data);
        }

        public bool UpdateDeviceRelatedProgram(string sn, string programId, int programType = 0)
        {
            return NormalSingleton<PlayListManager>.Instance.UpdateDeviceRelatedProgram(sn, programId, programType);
        }

        public DeviceRelatedProgramsEntity? QueryDeviceRelatedProgram(string sn)
        {
            return NormalSingleton<PlayListManager>.Instance.QueryDeviceRelatedProgram(sn);
        }

        public bool UpdatePlayList(PlayListData data)
        {
            lock (_lock)
            {
                return NormalSingleton<PlayListManager>.Instance.ModifyPlayList(data);
            }
        }

        public bool DeletePlayList(string uuid)
        {
            // A null or empty uuid returns false without consulting the manager.
            if (string.IsNullOrEmpty(uuid))
                return false;
            return NormalSingleton<PlayListManager>.Instance.DeletePlayList(uuid);
        }

        public bool CreateDefaultPlayList(int Width, int Height, out PlayListData? playListData, out Guid pageUuid,
            bool isJTProgram = false)
        {
            NLogHelper.LogInfo("创建节目列表CreateDefaultPlayList");
            pageUuid = Guid.NewGuid();
            string namePrefix = ResourceDictionaryManager.GetResource("Program_New");
            // Holds the highest numeric suffix among existing names of the same program type; the
            // new name uses the next number. Example: with prefix P and existing names P1, P3 and
            // PX, PX fails TryParse and is ignored, so maxSuffix ends at 3 and the new name is P4.
            // Gaps are not refilled, and a name equal to the bare prefix parses an empty string
            // and is ignored.
            int maxSuffix = 0;
            List<PlayListData>? existing =
                NormalSingleton<PlayListManager>.Instance?.QueryPlayListsByProgramType(
                    isJTProgram ? ProgramType.Program : ProgramType.Playlist);
            if (existing != null)
            {
                foreach (PlayListData item in existing)
                {
                    if (item?.Name != null &&
                        item.Name.StartsWith(namePrefix) &&
                        int.TryParse(item.Name.Substring(namePrefix.Length), out int suffix) &&
                        suffix > maxSuffix)
                    {
                        maxSuffix = suffix;
                    }
                }
            }

            string name = namePrefix + (maxSuffix + 1).ToString();
            if (isJTProgram)
            {
                // JT programs start with JTProgramId 1. This is the same value the backfill
                // service falls back to when stored JSON has no id of at least 1.
                playListData = new JtPlayListData()
                {
                    JTProgramId = 1,
                    ProgramType = ProgramType.Program,
                };
            }
            else
            {
                playListData = new PlayListData()
                {
                    ProgramType = ProgramType.Playlist,
                };
            }

            playListData.Name = name;
            playListData.Width = Width;
            playListData.Height = Height;
            // The play list uuid is a fresh guid string, separate from pageUuid, which identifies
            // the first page and is returned to the caller.
            playListData.Uuid = Guid.NewGuid().ToString();

            // Every new play list starts with exactly one page, named from the page resource plus
            // "1", with RepeatCount 1 and Duration 10000.
            SceneData scene = new SceneData
            {
                Name = ResourceDictionaryManager.GetResource("Program_SceneDefaultName"),
                RepeatCount = 1,
                Page = new PageData() { Name =  ResourceDictionaryManager.GetResource("Program_Page") + "1" },
                Duration = 10000,
                Uuid = pageUuid
            };

            playListData.SceneItems.Add(scene);
            // The result is whatever the manager's add returns. The out playListData is assigned
            // even when that is false.
            return AddPlayList(playListData);
        }

        /// <summary>
        /// 新建页
        /// </summary>
        /// <param name="pageName"></param>
        /// <param name="uuid"></param>
        /// <param name="pageUuid"></param>
        /// <param name="index"></param>
        /// <returns></returns>
        public bool AddNewPage(string pageName, string uuid, out Guid pageUuid, out int index)
        {
            // Held across read, modify and write, so two AddNewPage calls cannot both read the
            // play list before either writes it back. Without it, both could compute the same
            // index.
            lock (_lock)
            {
                pageUuid = Guid.NewGuid();
                // Both out values are set before the lookup, so they are defined when the play
                // list is missing and false is returned.
                index = 0;

                PlayListData? programData = GetPlayListDataByUuid(uuid);
                if (programData == null)
                    return false;
                // The new page's index is the page count before adding. For example, 3 existing
                // pages give index 3, which is also stored as the page's OrderNumber.
                index = programData.SceneItems.Count;

                // The thumbnail file name is the page uuid plus .jpg, and its path is built from
                // that name and the play list uuid, so each page gets its own thumbnail entry
                // under its play list.
                SceneData scene = new SceneData
                {
                    Name = ResourceDictionaryManager.GetResource("Program_SceneDefaultName"),
                    RepeatCount = 1,
                    Page = new PageData() { Name = pageName },
                    Duration = 10000,
                    Uuid = pageUuid,
                    OrderNumber = index,
                    Thumbnail = $"{pageUuid}.jpg",
                    Thumbpath = CommonFolderHelper.GetThumbnailPath($"{pageUuid}.jpg", uuid),
                };
                programData.SceneItems.Add(scene);

                return UpdatePlayList(programData);
            }
        }

        /// <summary>
        /// 复制页
        /// </summary>
        /// <param name="oldPageGuid"></param>
        /// <param name="newPageName"></param>
        /// <param name="uuid"></param>
        /// <param name="pageGuid"></param>
        /// <returns></returns>
        public bool CopyPage(Guid oldPageGuid, string newPageName, string uuid, out Guid pageGuid)
        {
            // A new guid is produced before any check, so the out value is set on every path,
            // including the false returns.
            pageGuid = Guid.NewGuid();

            PlayListData? programData = GetPlayListDataByUuid(uuid);
            if (programData == null || programData.SceneItems == null)
            {
                return false;
            }

            // Pages are matched by Uuid, and the first match is the one copied.
            var oldScene = programData.SceneItems.FirstOrDefault(x => x.Uuid == oldPageGuid);
            if (oldScene == null)
            {
                return false;
            }

            // The copy is edited below. Containers and the widgets inside them get new uuids so
            // they are distinct from the source's; other values, including OrderNumber, stay as
            // copied.
            SceneData scene = iJsonConvert.CopyObject(oldScene);
            foreach (var vWidgetContainerData in scene.Page.WidgetContainers)
            {
                vWidgetContainerData.Uuid = Guid.NewGuid();
                foreach (var widgetContainerData in vWidgetContainerData.Contents.Widgets)
                {
                    widgetContainerData.Uuid = Guid.NewGuid();
                }
            }


            scene.Page.Name = newPageName;
            // The new page uuid is the one returned in pageGuid, so the caller can address the
            // copy right away.
            scene.Uuid = pageGuid;
            // The copy is appended at the end of SceneItems, wherever the source page sits.
            programData.SceneItems.Add(scene);

            return UpdatePlayList(programData);
        }
        /// <summary>
        /// 删除指定页
        /// </summary>
        public bool DeletePage(Guid pageUuid, string uuid)
        {
            PlayListData? programData = GetPlayListDataByUuid(uuid);
            if (programData == null || programData.SceneItems == null)
            {
                return false;
            }

            // Only the first page with this uuid is removed. A missing page returns false without
            // writing anything.
            var scene = programData.SceneItems.FirstOrDefault(x => x.Uuid == pageUuid);
            if (scene == null)
            {
                return false;
            }
            // The remaining pages keep their OrderNumber values, because nothing renumbers them
            // here.
            programData.SceneItems.Remove(scene);
            return UpdatePlayList(programData);
        }

        /// <summary>
        /// 拿到一页
        /// </summary>
        /// <param name="pageUuid"></param>
        /// <param name="uuid"></param>
        /// <param name="sceneData"></param>
        /// <returns></returns>
        bool GetPage(Guid pageUuid, string uuid, out SceneData? sceneData)
        {
            // Set first so that callers see null on every false return.
            sceneData = null;
            PlayListData? programData = GetPlayListDataByUuid(uuid);
            if (programData == null || programData.SceneItems == null)
            {
                return false;
            }

            sceneData = programData.SceneItems.FirstOrDefault(x => x.Uuid == pageUuid);
            if (sceneData == null)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// 检查播放列表中的指定页是否为空
        /// </summary>
        public bool CheckProgramPageIsNull(Guid pageUuid, string uuid)
        {
            // A page counts as non-empty only when it has at least one widget or container. A
            // missing play list, a missing page or a null Page all report true (empty).
            if (GetPage(pageUuid, uuid, out SceneData? sceneData) && sceneData != null &&
                sceneData.Page != null)
            {
                if ((sceneData.Page.Widgets != null && sceneData.Page.Widgets.Count > 0) ||
                    (sceneData.Page.WidgetContainers != null && sceneData.Page.WidgetContainers.Count > 0))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// 检查播放列表是否为空
        /// </summary>
        /// <returns></returns>
        public bool CheckProgramIsNull(string uuid)
        {
            if (string.IsNullOrEmpty(uuid))
            {
                return true;
            }

            PlayListData? programData = GetPlayListDataByUuid(uuid);
            if (programData == null || programData.SceneItems == null)
            {
                return true;
            }

            // The play list is non-empty as soon as any page holds a widget or container. No pages
            // at all, or only null or empty pages, give true.
            var pages = programData.SceneItems.Select(x => x.Page);
            foreach (var page in pages)
            {
                if (page != null)
                {
                    if ((page.Widgets != null && page.Widgets.Count > 0) ||
                        (page.WidgetContainers != null && page.WidgetContainers.Count > 0))
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// 复制节目
        /// </summary>
        /// <param name="playListData"></param>
        /// <returns></returns>
        public bool CopyPlayList(ref PlayListData playListData)
        {
            // Changes the passed object in place: the play list and every page, container and
            // widget get fresh uuids, and the creation time becomes now. The object is then added
            // as a new play list.
            playListData.Uuid = Guid.NewGuid().ToString();
            playListData.DesktopCreatetime = DateTime.Now;
            foreach (SceneData scene in playListData.SceneItems)
            {
                scene.Uuid = Guid.NewGuid();
                foreach (var necessaryContainerData in scene.Page.WidgetContainers)
                {
                    necessaryContainerData.Uuid = Guid.NewGuid();
                    foreach (WidgetData w in necessaryContainerData.Contents.Widgets)
                    {
                        w.Uuid = Guid.NewGuid();
                        //重名视频会出问题
                        if (w.Type == MediaTypeEnum.MedialistMedia.ToString() && File.Exists(w.OriginalDataSource))
                        {
                            // Each media-list file that exists on disk is copied into the same
                            // folder, named with the widget's new uuid and the original extension.
                            // For example, clip.mp4 becomes <new uuid>.mp4, and the widget then
                            // points at the copy.
                            string? directoryName = Path.GetDirectoryName(w.OriginalDataSource);
                            string extension = Path.GetExtension(w.OriginalDataSource);
                            string newFileName =
                                w.Uuid.ToString() +
                                extension;

                            // Path.GetDirectoryName returns null for a root path; in that case no
                            // copy is made and the widget keeps the original path.
                            if (directoryName != null)
                            {
                                string newWidgetPath = Path.Combine(directoryName,
                                    newFileName);
                                File.Copy(w.OriginalDataSource, newWidgetPath);
                                w.OriginalDataSource = newWidgetPath;
                            }
                        }
                    }
                }
            }

            return AddPlayList(playListData);
        }

        /// <summary>
        /// 检验播放列表名是否已存在
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public bool CheckProgramNameIsExists(string name)
        {
            // Names are compared exactly and case-sensitively across play lists of every type.
            // When no data is returned, the result is false.
            List<PlayListData>? playListDatas = GetPlayListDatas();
            if (playListDatas == null)
            {
                return false;
            }

            return playListDatas.Any(x => x.Name == name);
        }

        /// <summary>
        /// 文稿名在指定播放列表类型下是否已存在（与 CheckProgramNameIsExists 对应，带 ProgramType）
        /// </summary>
        public bool CheckProgramNameIsExists(ProgramType programType, string name)
        {
            // Same check, limited to one program type, so a name that exists only under another
            // type reports false.
            List<PlayListData>? playListDatas = GetPlayListDatasByProgramType(programType);
            if (playListDatas == null)
            {
                return false;
            }

            return playListDatas.Any(x => x.Name == name);
        }

        /// <summary>
        /// 页名检验
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public bool CheckPageNameIsExists(string playListUuid, string name)
        {
            if (string.IsNullOrWhiteSpace(playListUuid))
            {
                return false;
            }

            PlayListData? playListData = GetPlayListDataByUuid(playListUuid);
            if (playListData != null)
            {
                // Page names are compared exactly. A blank play list uuid or an unknown play list
                // gives false.
                return playListData.SceneItems.Select(x => x.Page.Name).Contains(name);
            }

            return false;
        }

        public bool UpdatePageName(string playListUuid, Guid? pageUuid, string oldName, string newName)
        {
            if (string.IsNullOrWhiteSpace(playListUuid))
            {
                return false;
            }

            PlayListData? playListData = GetPlayListDataByUuid(playListUuid);
            if (playListData != null)
            {
                // The page is found by pageUuid alone. If no page matches, false is returned and
                // nothing is written.
                SceneData? sceneData = playListData.SceneItems.FirstOrDefault(x => x.Uuid == pageUuid);
                if (sceneData != null)
                {
                    sceneData.Page.Name = newName;
                    return UpdatePlayList(playListData);
                }
            }

            return false;
        }

        public bool RefreshProgramPage(string playListUuid, List<Guid> pageUuids)
        {
            PlayListData? playListData = GetPlayListDataByUuid(playListUuid);
            if (playListData != null)
            {
                // ToList takes a snapshot of the pages before Clear, so they can still be looked
                // up while SceneItems is rebuilt.
                List<SceneData> sceneDatas = playListData.SceneItems.ToList();

                playListData.SceneItems.Clear();

                // Rebuilds the page order from pageUuids. For example, stored pages A, B, C with
                // pageUuids [C, A, B] become C, A, B. A page left out of the list is dropped, and
                // a uuid listed twice adds that page twice.
                foreach (Guid pageUuid in pageUuids)
                {
                    SceneData? sceneData = sceneDatas.FirstOrDefault(x => x.Uuid == pageUuid);
                    if (sceneData != null)
                    {
                        playListData.SceneItems.Add(sceneData);
                    }
                    else
                    {
                        NLogHelper.LogInfo(LogModuleType.PerfTiming, $"{playListData.Name} 中未找到页面：{pageUuid}");
                        // Returning here skips the write, although the object returned by the
                        // lookup already holds only the pages added so far.
                        return false;
                    }
                }

                return UpdatePlayList(playListData);
            }

            NLogHelper.LogInfo(LogModuleType.PerfTiming, "未找到节目：" + playListUuid);
            return false;
        }
    }
}
