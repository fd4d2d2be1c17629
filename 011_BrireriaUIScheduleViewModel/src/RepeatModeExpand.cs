/*
 * Converts between a RepeatMode view model and the constraint fields of a Schedule2Playlist. Init
 * parses the start and end time strings and the cron weekday field, and loads them through
 * RepeatMode's Set* methods, so no callback fires. ConvertTo works the other way and only for a
 * valid RepeatMode: it builds the two times and a cron whose seconds, minutes and hours come from
 * the start, then saves through ScheduleEditAreaViewModel.UpdateData. The two directions meet on
 * one rule: a cron that lists all seven days reads back as repeat by day.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brireria.Base.Log;
using Brireria.Base.Utils.Helper;
using Brireria.Core.Program.Model.Data;
using Brireria.UI.Common.ViewModel;

namespace Brireria.UI.Schedule.ViewModel
{
    /// <summary>
    /// RepeatMode 与排期条目播放约束之间的转换。
    /// 约束：开始/结束时间为协议时间串（"yyyy-MM-ddTHH:mm:ssZ+08:00"），其日期为日期范围、时刻为每天的时间段；
    /// cron 为 Quartz 格式 "秒 分 时 ? * 星期 *"，星期 1 为周日、7 为周六，七天全选即按天重复。
    /// </summary>
    public static class RepeatModeExpand
    {
        /// <summary>
        /// Weekday list written for day repeat; Init reads it back as DAY because all seven days
        /// are present.
        /// </summary>
        private const string AllWeekDays = "1,2,3,4,5,6,7";
        /// <summary>
        /// End of the daily window when IsAllDay is set.
        /// </summary>
        private static readonly TimeSpan EndOfDay = new TimeSpan(23, 59, 59);

        /// <summary>
        /// 用条目的约束初始化 repeatMode（不回调）；约束为空或无法解析的部分保持 repeatMode 原值
        /// </summary>
        public static void Init(RepeatMode repeatMode, Schedule2Playlist schedule2Playlist)
        {
            if (repeatMode == null || schedule2Playlist == null)
            {
                return;
            }

            // The all-day flag is set first, whether or not the times parse.
            repeatMode.SetIsAllDay(schedule2Playlist.ConstraintIsCheckAllDay);
            if (TryGetTime(schedule2Playlist.ConstraintStartTime, out var start))
            {
                repeatMode.SetStartDate(start.Date);
                repeatMode.SetStartTime(start.TimeOfDay);
            }

            if (TryGetTime(schedule2Playlist.ConstraintEndTime, out var end))
            {
                repeatMode.SetEndDate(end.Date);
                repeatMode.SetEndTime(end.TimeOfDay);
            }

            // A null result selects DAY, and SetWeekDays(null) checks all seven days.
            var days = GetCronWeekDays(schedule2Playlist.ConstraintCron);
            repeatMode.SetRepeatTypeIndex(days == null ? RepeatMode.RepeatType.DAY : RepeatMode.RepeatType.WEEK);
            repeatMode.SetWeekDays(days);
        }

        /// <summary>
        /// 把 repeatMode 写入条目的约束。不合法的 repeatMode（见 RepeatMode.IsValid）不写入。
        /// 已在编辑区排期中的条目随即保存（ScheduleEditAreaViewModel.UpdateData）。
        /// </summary>
        public static void ConvertTo(RepeatMode repeatMode, Schedule2Playlist schedule2Playlist)
        {
            if (repeatMode == null || schedule2Playlist == null || !repeatMode.IsValid())
            {
                return;
            }

            // 全天播放：从开始日期 0 点到结束日期 23:59:59
            var start = repeatMode.StartDate.Date + (repeatMode.IsAllDay ? TimeSpan.Zero : repeatMode.StartTime);
            var end = (repeatMode.EndDate ?? repeatMode.StartDate).Date + (repeatMode.IsAllDay ? EndOfDay : repeatMode.EndTime);
            // Sunday (0) maps to 1 and Saturday (6) to 7, sorted, so Monday and Friday give "2,6".
            // Checking all seven in week mode produces the same string as AllWeekDays.
            var days = repeatMode.IsWeekRepeat
                ? string.Join(",", repeatMode.WeekDays.Where(x => x.IsChecked).Select(x => (int)x.Day + 1).OrderBy(x => x))
                : AllWeekDays;

            schedule2Playlist.ConstraintStartTime = DateTimeHelper.GetDateTime(start);
            schedule2Playlist.ConstraintEndTime = DateTimeHelper.GetDateTime(end);
            // A start of 08:30:00 with day repeat gives "0 30 8 ? * 1,2,3,4,5,6,7 *".
            schedule2Playlist.ConstraintCron = $"{start.Second} {start.Minute} {start.Hour} ? * {days} *";
            schedule2Playlist.ConstraintIsCheckAllDay = repeatMode.IsAllDay;

            ScheduleEditAreaViewModel.UpdateData(schedule2Playlist);
        }

        private static bool TryGetTime(string time, out DateTime dateTime)
        {
            dateTime = default;
            // Null or empty input returns false, so the caller keeps RepeatMode's current values.
            if (string.IsNullOrEmpty(time))
            {
                return false;
            }

            try
            {
                dateTime = DateTimeHelper.GetTimeFromString(time);
                return true;
            }
            catch (FormatException ex)
            {
                NLogHelper.LogWarn(LogModuleType.Schedule, $"RepeatModeExpand time format error: {time} {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// cron 第 6 段（星期）选中的星期；七天全选、"*"、"?" 或无法解析时为 null（按天）
        /// </summary>
        private static List<DayOfWeek> GetCronWeekDays(string cron)
        {
            // Empty entries are removed so repeated spaces do not shift fields; index 5 is the
            // weekday field.
            var parts = cron?.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts == null || parts.Length < 6)
            {
                return null;
            }

            var days = new List<DayOfWeek>();
            foreach (var item in parts[5].Split(','))
            {
                // A token outside 1 to 7, or one such as "*", "?" or "2-6" that fails to parse,
                // makes the whole field count as day repeat.
                if (!int.TryParse(item, out var number) || number < 1 || number > 7)
                {
                    return null;
                }

                days.Add((DayOfWeek)(number - 1));
            }

            // Distinct means a list that names all seven days, even with repeats, counts as every
            // day; shorter lists keep their duplicates, which SetWeekDays collapses.
            return days.Distinct().Count() == 7 ? null : days;
        }
    }
}
