/*
 * Reads and writes schedule entries in the local database, converting between the
 * Schedule2Playlist model and its entity. Every operation builds a new data-access object, so each
 * call uses the current database path. Failed inserts and updates are logged to the database
 * module with the identifiers involved and return false. Deletes return the data-access result as
 * is.
 */
using Brireria.Base.Log;
using Brireria.Base.Utils.Models;
using Brireria.Core.Program.Convert;
using Brireria.Core.Program.DbAccess.DataAccess;
using Brireria.Core.Program.Model.Data;
using Brireria.Core.Program.Models.Entity;

namespace Brireria.Bll.Schedule
{
    /// <summary>
    /// 排期条目的本地存储（Schedule2Playlist 表：某节目在排期中的播放约束）
    /// </summary>
    public class Schedule2PlayListService : NormalSingleton<Schedule2PlayListService>
    {
        /// <summary>
        /// 每次访问都按当前的 CommonFolderHelper.DbPath 打开
        /// </summary>
        private Schedule2PlaylistDataAccess RelationAccess => new Schedule2PlaylistDataAccess();

        public bool AddScheduleRelation(Schedule2Playlist relation)
        {
            // Insert signals failure by returning null; the entry, schedule and playlist uuids are
            // then logged.
            if (RelationAccess.Insert(ConvertSchedule2PlaylistData.ToEntity(relation)) == null)
            {
                NLogHelper.LogError(LogModuleType.DataBase,
                    $"AddScheduleRelation failed uuid={relation?.Uuid} schedule={relation?.ScheduleUuid} playlist={relation?.PlaylistUuid}");
                return false;
            }

            return true;
        }

        public bool DeleteScheduleRelation(string uuid)
        {
            return RelationAccess.Delete(r => r.Uuid == uuid);
        }

        /// <summary>
        /// 删除排期中引用该节目的全部条目
        /// </summary>
        public bool DeleteScheduleRelationByPlayListUuid(string scheduleUuid, string playListUuid)
        {
            return RelationAccess.Delete(r => r.ScheduleUuid == scheduleUuid && r.PlaylistUuid == playListUuid);
        }

        /// <summary>
        /// 节目改名后，各排期中引用它的条目名称随之更新；没有条目引用它时也算成功
        /// </summary>
        public bool UpdateScheduleNamesByPlaylistUuid(string playlistUuid, string name)
        {
            // Each matching entity is updated on its own. The loop stops at the first failed
            // update, so entries renamed before it stay renamed and the remaining ones keep the
            // old name.
            foreach (Schedule2PlaylistEntity entity in RelationAccess.Select(r => r.PlaylistUuid == playlistUuid))
            {
                entity.ConstraintName = name;
                if (!RelationAccess.Update(entity))
                {
                    NLogHelper.LogError(LogModuleType.DataBase, $"UpdateScheduleNamesByPlaylistUuid failed relation={entity.Uuid}");
                    return false;
                }
            }

            return true;
        }
    }
}
