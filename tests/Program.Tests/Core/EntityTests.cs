/*
 * Checks that playlist, schedule and schedule-to-playlist rows written through DataAccessBase read
 * back with the same values from a database created at version 11. xUnit builds a new instance for
 * each test, so every test gets its own temp app-data folder and database file, and Dispose
 * releases that folder. The LocalDbCollection attribute keeps this class from running in parallel
 * with the other classes in that collection.
 */
using Brireria.Base.DB.DAL.DapperData;
using Brireria.Core.Program.Model.Data;
using Brireria.Core.Program.Models.Entity;
using Program.Tests.DB;
using Xunit;

namespace Program.Tests.Core
{
    [Collection(LocalDbCollection.Name)]
    public class EntityTests : IDisposable
    {
        private readonly TempAppData _appData = new();
        private readonly string _dbPath;

        public EntityTests()
        {
            // Runs once per test instance, so no test sees rows another test inserted.
            _dbPath = TempAppData.NewDbAtVersion11(_appData);
        }

        public void Dispose() => _appData.Dispose();

        [Fact]
        public void ProgramRowsRoundTripThroughTheUpgradedTables()
        {
            var playlists = new DataAccessBase<PlaylistEntity>(_dbPath);
            // A null result from Insert would mean the row was not written. The rows that follow
            // depend on this playlist and the schedule below, because the relation row names both
            // of their Uuids.
            Assert.NotNull(playlists.Insert(new PlaylistEntity
            {
                Uuid = "pl-1", Name = "P1", Width = 1920, Height = 1080, ProgramType = ProgramType.JtProgram,
                PlaylistJson = "{}", TotalDuration = 15000, JTProgramId = 3
            }));
            var schedules = new DataAccessBase<ScheduleEntity>(_dbPath);
            Assert.NotNull(schedules.Insert(new ScheduleEntity { Uuid = "s-1", Name = "S1", FileSize = 2048, DeviceSn = "SN1" }));
            var relations = new DataAccessBase<Schedule2PlaylistEntity>(_dbPath);
            Assert.NotNull(relations.Insert(new Schedule2PlaylistEntity
            {
                Uuid = "r-1", ScheduleUuid = "s-1", PlaylistUuid = "pl-1", ConstraintPriority = 2,
                ConstraintCron = "0 0 0 ? * 1,2,3", ConstraintIsCheckAllDay = 1
            }));

            var playlist = playlists.SelectByPrimaryKey("pl-1");
            // Reading the playlist back by its primary key checks that the numeric columns keep
            // their values, including the JtProgram type and the JTProgramId of 3.
            Assert.Equal(("P1", 1920d, ProgramType.JtProgram, 15000L, 3),
                (playlist.Name, playlist.Width, playlist.ProgramType, playlist.TotalDuration, playlist.JTProgramId));
            Assert.Equal(("SN1", 2048L), (schedules.SelectByPrimaryKey("s-1").DeviceSn, schedules.SelectByPrimaryKey("s-1").FileSize));
            // Single also checks that exactly one relation row matches schedule "s-1".
            var relation = relations.Select(r => r.ScheduleUuid == "s-1").Single();
            Assert.Equal(("pl-1", 2, 1), (relation.PlaylistUuid, relation.ConstraintPriority, relation.ConstraintIsCheckAllDay));
        }
    }
}
