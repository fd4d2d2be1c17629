/*
 * Loads the playlists a schedule needs for sending or export, after first reloading the schedule's
 * relations from the database.
 */
using System.Collections.ObjectModel;
using Brireria.Base.Log;
using Brireria.Base.Utils.Models;
using Brireria.Core.Program.Model.Data;
using brireria.Core.Device.Model.Device;

namespace Brireria.Core.Program
{
    /// <summary>
    /// 排期的本地存储
    /// </summary>
    public class ScheduleListManager : NormalSingleton<ScheduleListManager>
    {
        /// <summary>
        /// 取排期下发/导出所用的节目：条目以库中 Schedule2Playlist 为准（覆盖 RelationList），
        /// 每个被引用的节目取一次，并按设备能力设置超长屏标记。
        /// 有条目引用的节目已不存在时返回 false；排期没有条目时返回 true 与空列表。
        /// </summary>
        public bool GetPlaylistByScheduleModel(ScheduleData scheduleModel, DeviceModel deviceModel, out List<PlayListData> playLists)
        {
            playLists = null;
            if (scheduleModel == null)
            {
                return false;
            }

            // The caller's model is changed here: any unsaved relations it held are replaced by
            // the stored rows.
            scheduleModel.RelationList = new ObservableCollection<Schedule2Playlist>(
                NormalSingleton<Schedule2PlaylistManager>.Instance.QueryScheduleRelationsByScheduleUuid(scheduleModel.Uuid));

            var result = new List<PlayListData>();
            // Distinct means a playlist used by several relations is loaded and added only once.
            foreach (string playlistUuid in scheduleModel.RelationList.Select(r => r.PlaylistUuid).Distinct())
            {
                PlayListData playList = PlayListManager.Instance.QueryPlayList(playlistUuid);
                if (playList == null)
                {
                    NLogHelper.LogError(LogModuleType.DataBase,
                        $"GetPlaylistByScheduleModel playlist not exist schedule={scheduleModel.Uuid} playlist={playlistUuid}");
                    // On the first missing playlist, the playlists loaded so far are discarded and
                    // playLists stays null.
                    return false;
                }

                // The flag is set on the loaded copy from the device's capability, so the same
                // playlist can differ per device.
                playList.IsSuperWideScreen = PlayListManager.Instance.IsSupportSuperWideScreen(deviceModel);
                result.Add(playList);
            }

            playLists = result;
            return true;
        }
    }
}
