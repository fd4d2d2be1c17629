/*
 * Maps schedule records between ScheduleEntity and ScheduleData, copying the same eleven fields
 * each way. The entity's CreatedTime and UpdateTime pair with DesktopCreateTime and
 * DesktopUpdateTime.
 */
using Brireria.Core.Program.Model.Data;
using Brireria.Core.Program.Models.Entity;

namespace Brireria.Core.Program.Convert;

public class ConvertScheduleData
{
    public static ScheduleData ToScheduleData(ScheduleEntity model)
    {
        // A null entity returns an empty ScheduleData rather than null.
        if (null != model)
        {
            return new ScheduleData
            {
                Uuid = model.Uuid,
                DesktopCreateTime = model.CreatedTime,
                DesktopUpdateTime = model.UpdateTime,
                Name = model.Name,
                Width = model.Width,
                Height = model.Height,
                DeviceSn = model.DeviceSn,
                Series = model.Series,
                Equipment = model.Equipment,
                Remark = model.Remark,
                FileSize = model.FileSize,
            };
        }
        else
        {
            return new ScheduleData();
        }
    }

    public static ScheduleEntity ToScheduleEntity(ScheduleData model)
    {
        // The same null rule holds in this direction: an empty ScheduleEntity comes back.
        if (null != model)
        {
            return new ScheduleEntity()
            {
                Uuid = model.Uuid,
                CreatedTime = model.DesktopCreateTime,
                UpdateTime = model.DesktopUpdateTime,
                Name = model.Name,
                Width = model.Width,
                Height = model.Height,
                DeviceSn = model.DeviceSn,
                Series = model.Series,
                Equipment = model.Equipment,
                Remark = model.Remark,
                FileSize = model.FileSize,
            };
        }
        else
        {
            return new ScheduleEntity();
        }
    }
}
