/*
 * Maps between playlist database rows and playlist objects. Reading deserializes the stored JSON
 * into the type chosen by ProgramType. It then overwrites the list metadata, total duration and,
 * for JT playlists, the JT program id from entity columns. Writing copies the same metadata to an
 * entity and serializes the object returned by CopyObject into PlaylistJson. It stores total
 * duration and the JT id in their own columns. Both directions normalize widget repeat counts.
 */
using Brireria.Base.Utils.Helper;
using Brireria.Core.Program.Model.Data;
using Brireria.Core.Program.Models;
using Brireria.Core.Program.Models.Entity;

namespace Brireria.Core.Program.Convert;

public class ConvertPlayListData
{
    public static PlayListData ToPlayListData(PlaylistEntity model)
    {
        // A null entity yields an empty PlayListData rather than null.
        if (null != model)
        {
            PlayListData result = new PlayListData();
            // 根据节目类型反序列化为具体类型（避免父类反序列化后类型丢失）
            PlayListData? deserialized;
            if (model.ProgramType == ProgramType.JtProgram)
            {
                deserialized = iJsonConvert.DeserializeObject<JtPlayListData>(model.PlaylistJson);
            }
            else
            {
                deserialized = iJsonConvert.DeserializeObject<PlayListData>(model.PlaylistJson);
            }

            // If deserialization yields null, the blank PlayListData from above is kept and filled
            // from columns only, so even a JT row then comes back as the base type.
            if (null != deserialized)
            {
                result = deserialized;
            }

            // 列表元数据主数据源为数据库列，JSON 仅作组件详情等补充
            result.Uuid = model.Uuid;
            result.Name = model.Name;
            result.PickPolicy = model.PickPolicy;
            result.Width = model.Width;
            result.Height = model.Height;
            result.Thumbpath = model.Thumbpath;
            result.Desc = model.Desc;
            result.RisplayScreen = model.RisplayScreen;
            result.Series = model.Series;
            result.Equipment = model.Equipment;
            result.DesktopUpdatetime = model.UpdateTime;
            result.DesktopCreatetime = model.CreatedTime;
            result.ProgramType = model.ProgramType;
            // Normalization runs on the final object, so a JSON-loaded playlist and a blank
            // fallback both get it before the database duration is applied.
            Utils.NormalizeWidgetRepeatCount(result);
            result.ApplyTotalDurationFromDatabase(model.TotalDuration);
            // JT 协议播单：从数据库 ProgramId 取 JTProgramId，避免 JSON 单独序列化落库后丢失
            if (result is JtPlayListData jtPl)
            {
                jtPl.ApplyJtProgramIdFromDatabase(model.JTProgramId);
            }

            return result;
        }
        else
        {
            return new PlayListData();
        }
    }

    public static PlaylistEntity ToPlayList(PlayListData model)
    {
        // Unlike ToPlayListData, a null model returns null here rather than an empty object.
        if (null != model)
        {
            var result = new PlaylistEntity();
            result.Uuid = model.Uuid;
            result.Name = model.Name;
            result.PickPolicy = model.PickPolicy;
            result.Width = model.Width;
            result.Height = model.Height;
            result.Thumbpath = model.Thumbpath;
            result.Desc = model.Desc;
            result.RisplayScreen = model.RisplayScreen;
            result.Series = model.Series;
            result.Equipment = model.Equipment;
            // Only the creation time goes to the entity; DesktopUpdatetime is not copied.
            result.CreatedTime = model.DesktopCreatetime;
            result.ProgramType = model.ProgramType;
            // 保留所有特有字段：用 JT 类型序列化
            PlayListData doToCopy = null;
            if (model is JtPlayListData jtModel)
            {
                doToCopy = iJsonConvert.CopyObject(jtModel);
            }
            else
            {
                doToCopy = iJsonConvert.CopyObject(model);
            }

            // When CopyObject returns an object, normalization and serialization work on it;
            // otherwise they fall back to the model passed in, which is then normalized in place.
            if (null != doToCopy)
            {
                Utils.NormalizeWidgetRepeatCount(doToCopy);
                result.PlaylistJson = iJsonConvert.SerializeObject(doToCopy);
            }
            else
            {
                Utils.NormalizeWidgetRepeatCount(model);
                if (model is JtPlayListData jt)
                {
                    result.PlaylistJson = iJsonConvert.SerializeObject(jt);
                }
                else
                {
                    result.PlaylistJson = iJsonConvert.SerializeObject(model);
                }
            }

            // 总时长在写入 JSON 并落库为 total_duration；播单列表/分页摘要与界面显示列保持一致；返回实体供调用方同步）
            result.TotalDuration = Utils.GetTotalDurationByPlayListData(model);
            // Non-JT playlists store -1; a JT playlist keeps its own JTProgramId.
            result.JTProgramId = (model as JtPlayListData)?.JTProgramId ?? -1;
            return result;
        }
        else
        {
            return null;
        }
    }
}
