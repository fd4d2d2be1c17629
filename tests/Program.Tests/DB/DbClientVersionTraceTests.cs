/*
 * Follows DbClientVersionTrace.UpdateOnLaunch, which reads the DBVersion row at a database path
 * and reports its previous client and database version values. It then writes the new last-run and
 * highest-ever values and flags any session of a lower client or database version since the
 * previous launch. The tests chain launches on one file, so each result depends on what the call
 * before it wrote. The static OnLaunch flags reflect the latest call.
 */
using Brireria.Base.DB;
using Brireria.Base.DB.DAL;
using Xunit;

namespace Program.Tests.DB
{
    [Collection(LocalDbCollection.Name)]
    public class DbClientVersionTraceTests : IDisposable
    {
        private readonly TempAppData _appData = new();
        private readonly string _dbPath;

        public DbClientVersionTraceTests()
        {
            _dbPath = TempAppData.NewDbAtVersion11(_appData);
        }

        public void Dispose() => _appData.Dispose();

        [Fact]
        public void LaunchAfterALowerVersionClientIsDetected()
        {
            var first = DbClientVersionTrace.UpdateOnLaunch(120, _dbPath);
            Assert.True(first.Success);
            // Columns start at 0, which counts as no value: nothing lower on the first launch.
            Assert.False(first.LowerVersionSessionDetected);
            Assert.Equal((0L, 0L), (first.PreviousLastRunClientVersionCode, first.PreviousMaxEverClientVersionCode));
            // Both database versions become 11, the version that TempAppData's upgrade produced.
            Assert.Equal((11, 11), (first.UpdatedLastRunDbVersion, first.UpdatedMaxEverDbVersion));

            // An older client runs: MaxEver keeps 120, LastRun becomes 110.
            var downgrade = DbClientVersionTrace.UpdateOnLaunch(110, _dbPath);
            Assert.False(downgrade.LowerVersionSessionDetected);
            // MaxEver keeps the larger code, while LastRun takes whatever version just launched.
            Assert.Equal((110L, 120L), (downgrade.UpdatedLastRunClientVersionCode, downgrade.UpdatedMaxEverClientVersionCode));

            // The next launch sees that the last session ran the lower version.
            var next = DbClientVersionTrace.UpdateOnLaunch(120, _dbPath);
            Assert.True(next.Success);
            // This is reported because the previous last run, 110, is below the previous highest,
            // 120.
            Assert.True(next.LowerVersionSessionDetected);
            // The database versions stayed at 11 and 11, so there was no lower database session.
            Assert.False(next.LowerDbVersionSessionDetected);
            Assert.Equal((110L, 120L), (next.PreviousLastRunClientVersionCode, next.PreviousMaxEverClientVersionCode));
            Assert.True(DbClientVersionTrace.LowerVersionSessionDetectedOnLaunch);

            var stored = new DbVersionDataAccess(_dbPath).GetMainDb();
            // After the third launch the row holds 120 for both client values and 11 for both
            // database values.
            Assert.Equal((120L, 120L, 11, 11), (stored.LastRunClientVersionCode, stored.MaxEverClientVersionCode, stored.LastRunDbVersion, stored.MaxEverDbVersion));
        }

        [Fact]
        public void LowerDatabaseVersionSessionIsDetected()
        {
            var access = new DbVersionDataAccess(_dbPath);
            // Writes the row directly to fake a session that ran on database version 10 after
            // version 11 had already been seen.
            access.ExecuteWriteSql("UPDATE DBVersion SET LastRunDbVersion = @LastRun, MaxEverDbVersion = @MaxEver;", new { LastRun = 10, MaxEver = 11 });

            var result = DbClientVersionTrace.UpdateOnLaunch(120, _dbPath);

            Assert.True(result.LowerDbVersionSessionDetected);
            Assert.Equal((10, 11), (result.PreviousLastRunDbVersion, result.PreviousMaxEverDbVersion));
            Assert.True(DbClientVersionTrace.LowerDbVersionSessionDetectedOnLaunch);
        }

        [Fact]
        public void MissingVersionRecordFailsWithoutWriting()
        {
            var access = new DbVersionDataAccess(_dbPath);
            access.ExecuteWriteSql("DELETE FROM DBVersion;");

            var result = DbClientVersionTrace.UpdateOnLaunch(130, _dbPath);

            Assert.False(result.Success);
            // The result still carries the requested code 130 as its updated value, even though
            // nothing was stored.
            Assert.Equal(130, result.UpdatedLastRunClientVersionCode);
            Assert.Null(access.GetMainDb());
        }
    }
}
