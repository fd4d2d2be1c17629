/*
 * Checks the schedule editor's program sort and the two-way conversion between a RepeatMode and a
 * Schedule2Playlist's stored constraints. SortPlaylist runs on an instance made without its
 * constructor, and its grouping is read back from GroupType on the same items.
 * RepeatModeExpand.ConvertTo writes the times, a Quartz-style cron and the all-day flag into one
 * entry that later steps reuse, and Init reads such an entry back into a RepeatMode.
 */
using System.Runtime.CompilerServices;
using Brireria.Core.Program.Model.Data;
using Brireria.Core.Program.Models.Enums;
using Brireria.UI.Common.ViewModel;
using Brireria.UI.Schedule.ViewModel;
using Xunit;
using static Program.Tests.Core.Convert.ProgramSamples;

namespace Program.Tests.UISchedule
{
    /// <summary>
    /// Rules under the schedule views: the editor's program order and a schedule entry's time range and
    /// repeat mode as stored constraints.
    /// </summary>
    public class ScheduleRuleTests
    {
        /// <summary>
        /// The day becomes DesktopUpdatetime in January 2025; within a group the sort puts the
        /// later day first.
        /// </summary>
        private static PlayListData Program(string name, double width, double height, int day) =>
            new PlayListData { Uuid = name, Name = name, Width = width, Height = height, DesktopUpdatetime = new DateTime(2025, 1, day) };

        [Fact]
        public void Programs_OfTheDevicesResolutionComeFirst_EachGroupNewestFirst()
        {
            // The editor's constructor builds the drag and drop handlers (WPF types); the sort uses no
            // state of the instance.
            var editor = (ScheduleEditViewModel)RuntimeHelpers.GetUninitializedObject(typeof(ScheduleEditViewModel));
            var programs = new List<PlayListData>
            {
                Program("A", 1920, 1080, 1), Program("B", 1920, 1080, 3), Program("C", 1080, 1920, 2), Program("D", 800, 600, 4)
            };

            var sorted = editor.SortPlaylist(programs, Screen(1920, 1080));
            // A and B match 1920×1080 and form the Current group, B (day 3) before A (day 1); C is
            // that size turned portrait, so it joins D in Other, D (day 4) before C (day 2).
            Assert.Equal(new[] { "B", "A", "D", "C" }, sorted.Select(x => x.Name));
            Assert.Equal(new[] { ProgramGroupEnum.Current, ProgramGroupEnum.Current, ProgramGroupEnum.Other, ProgramGroupEnum.Other },
                sorted.Select(x => x.GroupType));

            // without a device nothing is recommended; an empty list gives null
            Assert.Equal(new[] { "D", "B", "C", "A" }, editor.SortPlaylist(programs, null).Select(x => x.Name));
            // The sort writes GroupType onto the objects it is given, so the device-less call
            // above reset all four to Other.
            Assert.All(programs, x => Assert.Equal(ProgramGroupEnum.Other, x.GroupType));
            Assert.Null(editor.SortPlaylist(new List<PlayListData>(), Screen()));
        }

        [Fact]
        public void RepeatMode_IsStoredAsTimeRangeAndCron_OnlyWhenValid()
        {
            var mode = new RepeatMode();
            mode.SetStartDate(new DateTime(2025, 5, 1));
            mode.SetEndDate(new DateTime(2025, 5, 31));
            mode.SetStartTime(new TimeSpan(8, 30, 15));
            mode.SetEndTime(new TimeSpan(17, 0, 0));
            var entry = new Schedule2Playlist();

            RepeatModeExpand.ConvertTo(mode, entry);
            // The seconds, minutes and hours of 08:30:15 open the cron as 15 30 8; the default
            // repeat lists all seven days, and both times carry the date with the +08:00 suffix.
            Assert.Equal(("2025-05-01T08:30:15Z+08:00", "2025-05-31T17:00:00Z+08:00", "15 30 8 ? * 1,2,3,4,5,6,7 *", false),
                (entry.ConstraintStartTime, entry.ConstraintEndTime, entry.ConstraintCron, entry.ConstraintIsCheckAllDay));

            // weekly: Quartz numbers the week from Sunday = 1
            mode.SetRepeatTypeIndex(RepeatMode.RepeatType.WEEK);
            mode.SetWeekDays(new[] { DayOfWeek.Saturday, DayOfWeek.Monday });
            RepeatModeExpand.ConvertTo(mode, entry);
            // Saturday and Monday, given in that order, become 7 and 2 and are written ascending.
            Assert.Equal("15 30 8 ? * 2,7 *", entry.ConstraintCron);

            // all day: the whole of each day, whatever the time range
            mode.SetIsAllDay(true);
            RepeatModeExpand.ConvertTo(mode, entry);
            // All day replaces the set times with 00:00:00 to 23:59:59 and zeroes the cron's time
            // fields; the week days stay.
            Assert.Equal(("2025-05-01T00:00:00Z+08:00", "2025-05-31T23:59:59Z+08:00", "0 0 0 ? * 2,7 *", true),
                (entry.ConstraintStartTime, entry.ConstraintEndTime, entry.ConstraintCron, entry.ConstraintIsCheckAllDay));

            // invalid modes are not written: no week day, end date before start, end time not after start
            foreach (Action<RepeatMode> spoil in new Action<RepeatMode>[]
                     {
                         m => m.SetWeekDays(Array.Empty<DayOfWeek>()),
                         m => m.SetEndDate(new DateTime(2025, 4, 30)),
                         m => { m.SetIsAllDay(false); m.SetEndTime(m.StartTime); }
                     })
            {
                var copy = new RepeatMode();
                // Init reloads the last valid mode from the shared entry, so each spoiler is the
                // only thing wrong with the copy, and the kept cron shows ConvertTo then writes
                // nothing.
                RepeatModeExpand.Init(copy, entry);
                spoil(copy);
                var untouched = new Schedule2Playlist { ConstraintCron = "kept" };
                Assert.False(copy.IsValid());
                RepeatModeExpand.ConvertTo(copy, untouched);
                Assert.Equal("kept", untouched.ConstraintCron);
            }
        }

        [Fact]
        public void StoredConstraints_OpenAsRepeatMode_ImportedSixFieldCronAndBadTimesIncluded()
        {
            var mode = new RepeatMode();
            RepeatModeExpand.Init(mode, new Schedule2Playlist
            {
                ConstraintStartTime = "2025-01-01T06:00:00Z+08:00", ConstraintEndTime = "2025-12-31T23:00:00Z+08:00",
                ConstraintCron = "0 0 6 ? * 1,2,3,4,5", ConstraintIsCheckAllDay = false
            });
            Assert.Equal((new DateTime(2025, 1, 1), new DateTime(2025, 12, 31), new TimeSpan(6, 0, 0), new TimeSpan(23, 0, 0), RepeatMode.RepeatType.WEEK),
                (mode.StartDate, mode.EndDate.Value, mode.StartTime, mode.EndTime, mode.RepeatTypeIndex));
            // The imported cron has no year field; its days 1 to 5 read as Sunday to Thursday, and
            // five days make the mode weekly.
            Assert.Equal(new[] { DayOfWeek.Sunday, DayOfWeek.Monday, DayOfWeek.Tuesday, DayOfWeek.Wednesday, DayOfWeek.Thursday },
                mode.WeekDays.Where(d => d.IsChecked).Select(d => d.Day));

            // all seven days is daily; an unreadable time keeps what the mode had; Init does not call back
            var daily = new RepeatMode();
            var calls = 0;
            daily.CallbackAction = _ => calls++;
            RepeatModeExpand.Init(daily, new Schedule2Playlist { ConstraintStartTime = "garbage", ConstraintCron = "0 0 0 ? * 1,2,3,4,5,6,7 *", ConstraintIsCheckAllDay = true });
            // The unreadable start time leaves StartDate at the new mode's value, today; seven
            // days read as daily. Init sets fields without firing CallbackAction, while the later
            // EndTime setter fires it once.
            Assert.Equal((DateTime.Today, RepeatMode.RepeatType.DAY, true, 0), (daily.StartDate, daily.RepeatTypeIndex, daily.IsAllDay, calls));
            daily.EndTime = new TimeSpan(12, 0, 0);
            Assert.Equal(1, calls);
        }
    }
}
