/*
 * Reads the rows that link a schedule to its playlists and turns each stored row into a
 * Schedule2Playlist data object.
 */
using Brireria.Base.Utils.Models;
using Brireria.Core.Program.Convert;
using Brireria.Core.Program.DbAccess.DataAccess;
using Brireria.Core.Program.Model.Data;

namespace Brireria.Core.Program
{
    /// <summary>
    /// 排期与节目的关联（Schedule2Playlist 表）
    /// </summary>
    public class Schedule2PlaylistManager : NormalSingleton<Schedule2PlaylistManager>
    {
        /// <summary>
        /// 每次访问都按当前的 CommonFolderHelper.DbPath 打开
        /// </summary>
        private Schedule2PlaylistDataAccess RelationAccess => new Schedule2PlaylistDataAccess();

        /// <summary>
        /// 排期的全部条目；没有为空列表
        /// </summary>
        public List<Schedule2Playlist> QueryScheduleRelationsByScheduleUuid(string scheduleUuid)
        {
            // The predicate selects every row of this schedule, and each row is converted by
            // ConvertSchedule2PlaylistData.ToData; with no match the result is an empty list.
            return RelationAccess.Select(r => r.ScheduleUuid == scheduleUuid)
                .Select(ConvertSchedule2PlaylistData.ToData).ToList();
        }
    }
}
