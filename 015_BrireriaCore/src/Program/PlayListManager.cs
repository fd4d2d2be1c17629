/*
 * Reads and writes programs through a playlist data-access object and keeps one related-program
 * record per device serial. Each access property builds a new data-access object on every use, so
 * no instance is kept between calls. Writes first convert the model to an entity. On success,
 * values set while storing are copied back onto the caller's model.
 */
using Brireria.Base.DB.DAL.DapperData;
using Brireria.Base.Log;
using Brireria.Base.Utils.Models;
using Brireria.Core.Device.DAL.DBModel;
using Brireria.Core.Program.Convert;
using Brireria.Core.Program.DbAccess.DataAccess;
using Brireria.Core.Program.Model.Data;
using Brireria.Core.Program.Models.Entity;
using brireria.Core.Device.Model.Device;

namespace Brireria.Core.Program
{
    /// <summary>
    /// 节目的本地存储（playlist 表，节目整体以 JSON 存于 PlaylistJson 列），以及设备与节目的关联
    /// </summary>
    public class PlayListManager : NormalSingleton<PlayListManager>
    {
        /// <summary>
        /// 每次访问都按当前的 CommonFolderHelper.DbPath 打开
        /// </summary>
        private PlaylistDataAccess PlaylistAccess => new PlaylistDataAccess();

        /// <summary>
        /// Also created anew on each access, like PlaylistAccess.
        /// </summary>
        private DataAccessBase<DeviceRelatedProgramsEntity> DeviceRelatedProgramsAccess =>
            new DataAccessBase<DeviceRelatedProgramsEntity>();

        /// <summary>
        /// 全部节目；读取失败为 null
        /// </summary>
        public List<PlayListData> QueryPlayLists()
        {
            // Entities may be null when the read fails; the null-conditional then returns null
            // rather than an empty list, so callers must handle both.
            return PlaylistAccess.Entities?.Select(ConvertPlayListData.ToPlayListData).ToList();
        }

        public List<PlayListData> QueryPlayListsByProgramType(ProgramType programType)
        {
            // Filters by program type in the data-access layer, then converts each matching entity
            // to the full model.
            return PlaylistAccess.Select(p => p.ProgramType == programType)
                .Select(ConvertPlayListData.ToPlayListData).ToList();
        }

        /// <summary>
        /// 列表展示用元信息（不含节目 JSON），最近更新的在前
        /// </summary>
        public List<PlayListData> QueryPlayListMetaList(ProgramType programType)
        {
            return PlaylistAccess.QueryPlayListMetaList(programType);
        }

        /// <summary>
        /// 按 Uuid 取节目，不存在为 null
        /// </summary>
        public PlayListData QueryPlayList(string uuid)
        {
            PlaylistEntity entity = PlaylistAccess.SelectByPrimaryKey(uuid);
            return entity == null ? null : ConvertPlayListData.ToPlayListData(entity);
        }

        public bool AddPlayList(PlayListData data)
        {
            PlaylistEntity entity = ConvertPlayListData.ToPlayList(data);
            // Order matters: a null entity never reaches Insert, and a null return from Insert
            // counts as failure.
            if (entity == null || PlaylistAccess.Insert(entity) == null)
            {
                // Uses data?.Uuid so the log message cannot throw when data is null.
                NLogHelper.LogError(LogModuleType.DataBase, $"AddPlayList failed uuid={data?.Uuid}");
                return false;
            }

            // 落库的总时长同步回调用方的模型
            data.ApplyTotalDurationFromDatabase(entity.TotalDuration);
            return true;
        }

        public bool ModifyPlayList(PlayListData data)
        {
            PlaylistEntity entity = ConvertPlayListData.ToPlayList(data);
            // Update reports failure as false rather than null, hence the negated check, unlike
            // Insert in AddPlayList.
            if (entity == null || !PlaylistAccess.Update(entity))
            {
                NLogHelper.LogError(LogModuleType.DataBase, $"ModifyPlayList failed uuid={data?.Uuid}");
                return false;
            }

            // Copies the stored total duration and update time back, so the caller's model matches
            // the row just written.
            data.ApplyTotalDurationFromDatabase(entity.TotalDuration);
            data.DesktopUpdatetime = entity.UpdateTime;
            return true;
        }

        /// <summary>
        /// 只删节目本身；排期中引用它的条目保留（排期检查时显示为已删除）
        /// </summary>
        public bool DeletePlayList(string uuid)
        {
            return PlaylistAccess.Delete(p => p.Uuid == uuid);
        }

        /// <summary>
        /// 记录设备当前关联的节目（每台设备一条，有则更新）
        /// </summary>
        public bool UpdateDeviceRelatedProgram(string sn, string programId, int programType = 0)
        {
            // The serial number is the primary key, so each device has at most one related-program
            // row.
            DeviceRelatedProgramsEntity entity = DeviceRelatedProgramsAccess.SelectByPrimaryKey(sn);
            if (entity == null)
            {
                // No row yet, so insert one; Insert signals failure with null.
                entity = new DeviceRelatedProgramsEntity { Sn = sn, ProgramId = programId, Programtype = programType };
                return DeviceRelatedProgramsAccess.Insert(entity) != null;
            }

            // An existing row is overwritten, so the latest program and type replace the old ones.
            entity.ProgramId = programId;
            entity.Programtype = programType;
            return DeviceRelatedProgramsAccess.Update(entity);
        }

        /// <summary>
        /// 设备当前关联的节目，没有为 null
        /// </summary>
        public DeviceRelatedProgramsEntity QueryDeviceRelatedProgram(string sn)
        {
            return DeviceRelatedProgramsAccess.SelectByPrimaryKey(sn);
        }

        /// <summary>
        /// 设备是否支持超长屏（屏幕配置能力 longScreen）
        /// </summary>
        public bool IsSupportSuperWideScreen(DeviceModel deviceModel)
        {
            // A null anywhere in the chain, or a null LongScreen, makes the comparison false, so
            // an unknown configuration counts as unsupported.
            return deviceModel?.SFConfig?.ConfigInfo?.ScreenConfig?.LongScreen == true;
        }
    }
}
