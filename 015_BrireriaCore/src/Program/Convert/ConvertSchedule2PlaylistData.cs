/*
 * Copies schedule-to-playlist link records field by field between the database entity and the data
 * model. The two sides differ in only two ways. The timestamp properties have different names. The
 * all-day flag is an integer in the entity and a bool in the model.
 */
using Brireria.Core.Program.Model.Data;
using Brireria.Core.Program.Models.Entity;

namespace Brireria.Core.Program.Convert;

public static class ConvertSchedule2PlaylistData
{
    public static Schedule2Playlist ToData(Schedule2PlaylistEntity model)
    {
        // A null entity produces an empty data object, never null.
        if (null == model)
        {
            return new Schedule2Playlist();
        }

        // ConstraintIsCheckAllDay turns any non-zero integer into true, so 0 gives false while
        // both 1 and 2 give true.
        return new Schedule2Playlist()
        {
            Uuid = model.Uuid,
            DesktopCreateTime = model.CreatedTime,
            DesktopUpdateTime = model.UpdateTime,
            ConstraintCron = model.ConstraintCron,
            ConstraintDuration = model.ConstraintDuration,
            ConstraintEndTime = model.ConstraintEndTime,
            ConstraintName = model.ConstraintName,
            ConstraintPriority = model.ConstraintPriority,
            ConstraintRepeatCount = model.ConstraintRepeatCount,
            ConstraintRules = model.ConstraintRules,
            ConstraintStartTime = model.ConstraintStartTime,
            ConstraintIsCheckAllDay = model.ConstraintIsCheckAllDay != 0,
            ConstraintEditTag = model.ConstraintEditTag,
            PlaylistUuid = model.PlaylistUuid,
            ScheduleUuid = model.ScheduleUuid,
        };
    }

    public static Schedule2PlaylistEntity ToEntity(Schedule2Playlist model)
    {
        // Null input likewise maps to a fresh empty entity.
        if (null == model)
        {
            return new Schedule2PlaylistEntity();
        }

        // The bool flag is written back as 1 or 0, so an entity value of 2 that is read and then
        // saved becomes 1.
        return new Schedule2PlaylistEntity()
        {
            Uuid = model.Uuid,
            CreatedTime = model.DesktopCreateTime,
            UpdateTime = model.DesktopUpdateTime,
            ConstraintCron = model.ConstraintCron,
            ConstraintDuration = model.ConstraintDuration,
            ConstraintEndTime = model.ConstraintEndTime,
            ConstraintName = model.ConstraintName,
            ConstraintPriority = model.ConstraintPriority,
            ConstraintRepeatCount = model.ConstraintRepeatCount,
            ConstraintRules = model.ConstraintRules,
            ConstraintStartTime = model.ConstraintStartTime,
            ConstraintIsCheckAllDay = model.ConstraintIsCheckAllDay != false ? 1 : 0,
            ConstraintEditTag = model.ConstraintEditTag,
            PlaylistUuid = model.PlaylistUuid,
            ScheduleUuid = model.ScheduleUuid,
        };
    }
}
