/*
 * Stores schedules in the local database and assembles a schedule with its entries. Reads convert
 * entities through ConvertScheduleData; for a single schedule they also load its entries and their
 * playlists through Schedule2PlaylistManager and PlayListManager. Writes log failures to the
 * database module and return false. Creating and copying both go through AddScheduleData, and
 * copying then saves each entry through Schedule2PlayListService.
 */
using Brireria.Base.Log;
using Brireria.Base.Utils.Helper;
using Brireria.Base.Utils.Models;
using Brireria.Core.Program;
using Brireria.Core.Program.Convert;
using Brireria.Core.Program.DbAccess.DataAccess;
using Brireria.Core.Program.Model.Data;
using Brireria.Core.Program.Models.Entity;
using brireria.Core.Device.Model.Device;

namespace Brireria.Bll.Schedule
{
    /// <summary>
    /// 排期的本地存储（schedule 表）；排期条目（Schedule2Playlist 表）见 Schedule2PlayListService
    /// </summary>
    public class ScheduleListService : NormalSingleton<ScheduleListService>
    {
        /// <summary>
        /// 每次访问都按当前的 CommonFolderHelper.DbPath 打开
        /// </summary>
        private ScheduleDataAccess ScheduleAccess => new ScheduleDataAccess();

        /// <summary>
        /// Entries are accessed directly here only for counting and for cascade deletion.
        /// </summary>
        private Schedule2PlaylistDataAccess RelationAccess => new Schedule2PlaylistDataAccess();

        /// <summary>
        /// 全部排期（不含条目）；读取失败为 null
        /// </summary>
        public List<ScheduleData> GetScheduleDatas()
        {
            // If Entities is null, the ?. chain yields null rather than an empty list.
            return ScheduleAccess.Entities?.Select(ConvertScheduleData.ToScheduleData).ToList();
        }

        /// <summary>
        /// 排期及其条目，条目带上所关联的节目（节目已删除时为 null）；排期不存在为 null
        /// </summary>
        public ScheduleData GetScheduleDataByUuid(string uuid)
        {
            ScheduleEntity entity = ScheduleAccess.SelectByPrimaryKey(uuid);
            if (entity == null)
            {
                return null;
            }

            ScheduleData scheduleData = ConvertScheduleData.ToScheduleData(entity);
            // Entries come from the manager, not RelationAccess. Each one gets its playlist looked
            // up by uuid and is appended to RelationList in the order returned.
            foreach (Schedule2Playlist relation in NormalSingleton<Schedule2PlaylistManager>.Instance.QueryScheduleRelationsByScheduleUuid(uuid))
            {
                relation.PlayListModel = NormalSingleton<PlayListManager>.Instance.QueryPlayList(relation.PlaylistUuid);
                scheduleData.RelationList.Add(relation);
            }

            return scheduleData;
        }

        /// <summary>
        /// 只写排期本身，条目由调用方逐条 AddScheduleRelation
        /// </summary>
        public bool AddScheduleData(ScheduleData data)
        {
            if (ScheduleAccess.Insert(ConvertScheduleData.ToScheduleEntity(data)) == null)
            {
                NLogHelper.LogError(LogModuleType.DataBase, $"AddScheduleData failed uuid={data?.Uuid}");
                return false;
            }

            return true;
        }

        public bool UpdateScheduleData(ScheduleData data)
        {
            ScheduleEntity entity = ConvertScheduleData.ToScheduleEntity(data);
            // If Update fails, the caller's DesktopUpdateTime keeps its old value.
            if (!ScheduleAccess.Update(entity))
            {
                NLogHelper.LogError(LogModuleType.DataBase, $"UpdateScheduleData failed uuid={data?.Uuid}");
                return false;
            }

            // 列表按更新时间排序，落库的时间同步回调用方的模型
            data.DesktopUpdateTime = entity.UpdateTime;
            return true;
        }

        /// <summary>
        /// 删除排期及其全部条目（条目引用的节目保留）
        /// </summary>
        public bool DeleteScheduleData(string uuid)
        {
            // The schedule row is deleted first; if that fails, the entries are left alone. The
            // entry deletion result is not checked, so true only means the schedule row was
            // removed.
            if (!ScheduleAccess.Delete(s => s.Uuid == uuid))
            {
                NLogHelper.LogError(LogModuleType.DataBase, $"DeleteScheduleData failed uuid={uuid}");
                return false;
            }

            RelationAccess.Delete(r => r.ScheduleUuid == uuid);
            return true;
        }

        /// <summary>
        /// 排期是否为空（没有条目）；删除空排期时不再确认
        /// </summary>
        public bool CheckScheduleIsNull(string uuid)
        {
            // A null or empty uuid counts as empty (true) without touching the database.
            if (string.IsNullOrEmpty(uuid))
            {
                return true;
            }

            return RelationAccess.Count(r => r.ScheduleUuid == uuid) == 0;
        }

        /// <summary>
        /// 排期名是否已存在（区分大小写）
        /// </summary>
        public bool CheckScheduleNameIsExists(string name)
        {
            return ScheduleAccess.Count(s => s.Name == name) > 0;
        }

        /// <summary>
        /// 新建排期：名称为「新建排期」资源文本加当前时间 yyyyMMddHHmmss
        /// </summary>
        public bool CreateDefaultScheduleData(double width, double height, out ScheduleData scheduleData)
        {
            // One DateTime.Now value feeds the name suffix and both timestamps, so they agree; a
            // time of 14:05:09 makes the name end in 140509.
            DateTime now = DateTime.Now;
            scheduleData = new ScheduleData
            {
                Uuid = Guid.NewGuid().ToString(),
                Name = ResourceDictionaryManager.GetResource("Schedule_New") + now.ToString("yyyyMMddHHmmss"),
                Width = width,
                Height = height,
                DesktopCreateTime = now,
                DesktopUpdateTime = now,
            };
            return AddScheduleData(scheduleData);
        }

        /// <summary>
        /// 复制排期：在传入对象上换新 uuid 后作为新排期保存，其条目（RelationList）也换新 uuid 一并保存
        /// </summary>
        public bool CopyScheduleData(ref ScheduleData scheduleData)
        {
            // The passed object is changed in place and becomes the copy; the method never assigns
            // the ref parameter itself.
            scheduleData.Uuid = Guid.NewGuid().ToString();
            scheduleData.DesktopCreateTime = DateTime.Now;
            scheduleData.DesktopUpdateTime = scheduleData.DesktopCreateTime;
            if (!AddScheduleData(scheduleData))
            {
                return false;
            }

            // Each entry gets a new uuid and is pointed at the new schedule before it is inserted.
            // A failed entry stops the loop and returns false, leaving the schedule and any
            // entries saved so far in the database.
            foreach (Schedule2Playlist relation in scheduleData.RelationList)
            {
                relation.Uuid = Guid.NewGuid().ToString();
                relation.ScheduleUuid = scheduleData.Uuid;
                if (!NormalSingleton<Schedule2PlayListService>.Instance.AddScheduleRelation(relation))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// 排期下发/导出所用的节目，见 ScheduleListManager.GetPlaylistByScheduleModel
        /// </summary>
        public bool GetPlaylistByScheduleModel(ScheduleData scheduleModel, DeviceModel deviceModel, out List<PlayListData> playLists)
        {
            // Pure delegation; playLists is whatever the manager sets.
            return NormalSingleton<ScheduleListManager>.Instance.GetPlaylistByScheduleModel(scheduleModel, deviceModel, out playLists);
        }
    }
}
