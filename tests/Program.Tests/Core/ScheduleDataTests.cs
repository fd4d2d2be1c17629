/*
 * Unit tests of in-memory model callbacks and totals. They cover the order in which a schedule's
 * relation list calls its bind and recheck actions, a relation reporting only selections set
 * through its property, and an audio list summing its track durations.
 */
using Brireria.Core.Program.Model.Data;
using Brireria.Core.Program.Models.JsonModel;
using Xunit;

namespace Program.Tests.Core
{
    public class ScheduleDataTests
    {
        [Fact]
        public void AddedRelationGetsItsHandlersBeforeTheScheduleIsRechecked()
        {
            var schedule = new ScheduleData { Uuid = "s-1" };
            // Callbacks append to one shared list, so the assertion checks their order as well as
            // their count.
            var events = new List<string>();
            schedule.BindSchedule2PlaylistActions = r => events.Add("bind " + r.Uuid);
            schedule.RelationChangeAction = s => events.Add("check " + s.Uuid);

            var relation = new Schedule2Playlist { Uuid = "r-1" };
            schedule.RelationList.Add(relation);
            schedule.RelationList.Remove(relation);

            // Adding the relation runs bind before check. Removing it runs check again but not
            // bind, which gives three entries for two list changes.
            Assert.Equal(new[] { "bind r-1", "check s-1", "check s-1" }, events);
        }

        [Fact]
        public void OnlyASelectionFromTheViewIsReported()
        {
            var reported = new List<bool>();
            var relation = new Schedule2Playlist { SelectChangedAction = r => reported.Add(r.IsSelected) };

            // SetSelected changes the value without calling SelectChangedAction. The property
            // setter does call it, so the only recorded value is the false set on the next line.
            relation.SetSelected(true);
            relation.IsSelected = false;

            Assert.Equal(new[] { false }, reported);
        }

        [Fact]
        public void AudioListTotalIsTheSumOfItsTracks()
        {
            var audio = new AudioListData();
            audio.audioList.Add(new AudioDetail { duration = 61000 });
            audio.audioList.Add(new AudioDetail { duration = 2500 });

            // The total is computed when SetDurationTime is called: 61000 + 2500 = 63500.
            audio.SetDurationTime();

            Assert.Equal(63500, audio.duration);
        }
    }
}
