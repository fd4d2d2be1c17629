/*
 * Runs NvDbManager's upgrade on the default database path. TempAppData moves that path into a temp
 * folder and clears the singleton, so each test meets either no file or one made within the test.
 * A database reaches version 11 through numbered steps that each raise it by one, and a helper
 * with only the first four steps builds an older file to upgrade from. The tests check a new file,
 * an upgrade that keeps existing rows, and an upgrade halted by a failing step. They read the
 * results through a separate SQLite connection.
 */
using System.Data.SQLite;
using Brireria.Base.DB;
using Brireria.Base.DB.DAL.Upgrade;
using Brireria.Base.DB.UpgradeTask;
using Dapper;
using Xunit;

namespace Program.Tests.DB
{
    [Collection(LocalDbCollection.Name)]
    public class NvDbManagerTests : IDisposable
    {
        private readonly TempAppData _appData = new();

        public void Dispose() => _appData.Dispose();

        /// <summary>The part's own steps 0→1 … 3→4, stopping short of version 11.</summary>
        private sealed class UpgradeToVersion4 : DbUpgradeHelper
        {
            /// <summary>
            /// 4 is the target version. Each task is registered with the version it starts from and
            /// the version it leaves, so running the helper stops after 3→4.
            /// </summary>
            public UpgradeToVersion4() : base(4)
            {
                AddUpgradeTask(0, 1, new UpgradeTaskFrom0To1());
                AddUpgradeTask(1, 2, new UpgradeTaskFrom1To2());
                AddUpgradeTask(2, 3, new UpgradeTaskFrom2To3());
                AddUpgradeTask(3, 4, new UpgradeTaskFrom3To4());
            }
        }

        private static SQLiteConnection Open(string path)
        {
            // A connection of the test's own, apart from the manager's, used only to inspect or
            // prepare the file.
            var connection = new SQLiteConnection(new SQLiteConnectionStringBuilder { DataSource = path }.ConnectionString);
            connection.Open();
            return connection;
        }

        private static HashSet<string> Columns(SQLiteConnection connection, string table) =>
            connection.Query<string>("SELECT name FROM pragma_table_info(@Table);", new { Table = table })
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

        [Fact]
        public void NewDatabaseFileIsCreatedAndUpgradedToVersion11()
        {
            Assert.False(File.Exists(_appData.DbPath));

            var manager = NvDbManager.Instance;
            // This is true because no database file exists yet.
            Assert.True(manager.IsFirstInit);
            Assert.True(((DbUpgradeHelper)manager).Upgrade());

            // The native sqlite library loaded and wrote a real file.
            Assert.True(File.Exists(_appData.DbPath));
            Assert.Equal(11, manager.GetLastVersion());
            using var connection = Open(_appData.DbPath);
            Assert.Contains("MaxEverClientVersionCode", Columns(connection, "DbVersion"));
            Assert.Contains("PageImageMd5", Columns(connection, "AiBeautifyPage"));
            Assert.Contains("ExtensionJson", Columns(connection, "deviceextension"));
            // Looks up one index by name in sqlite_master; the count is 1 only if a step created
            // that index.
            Assert.Equal(1, connection.ExecuteScalar<int>(
                "SELECT COUNT(1) FROM sqlite_master WHERE type = 'index' AND name = 'IX_AiBeautifyPage_PlayListUuid';"));

            // A second run finds version 11 and changes nothing.
            Assert.True(manager.Upgrade());
            Assert.Equal(11, manager.GetLastVersion());
        }

        [Fact]
        public void OlderDatabaseIsUpgradedFromItsVersionKeepingRows()
        {
            Assert.True(new UpgradeToVersion4().Upgrade());
            // The block closes this connection before the manager runs its upgrade on the same
            // file.
            using (var connection = Open(_appData.DbPath))
            {
                // These rows are written at version 4, before the steps that rebuild customserver
                // and extend playlist.
                connection.Execute("INSERT INTO customserver (address, ServiceType, DeviceSN) VALUES (@A, 1, @Sn), (@B, 2, NULL);",
                    new { A = "ntp.test", B = "cloud.test", Sn = "SN1" });
                connection.Execute("INSERT INTO playlist (uuid, name) VALUES (@Uuid, @Name);", new { Uuid = "p1", Name = "old" });
            }

            var manager = NvDbManager.Instance;
            // Now false, because the version-4 file exists.
            Assert.False(manager.IsFirstInit);
            Assert.True(manager.Upgrade());
            Assert.Equal(11, manager.GetLastVersion());

            using var db = Open(_appData.DbPath);
            // 4→5 rebuilt CustomServer with an Id key and kept every row.
            var servers = db.Query<(long Id, string Address, int ServiceType, string DeviceSN)>(
                "SELECT Id, Address, ServiceType, DeviceSN FROM CustomServer ORDER BY Id;").ToList();
            Assert.Equal(new[] { ("ntp.test", 1, "SN1"), ("cloud.test", 2, (string)null) },
                servers.Select(s => (s.Address, s.ServiceType, s.DeviceSN)));
            // After the rebuild, a second row with the same Address and ServiceType is rejected.
            Assert.Throws<SQLiteException>(() =>
                db.Execute("INSERT INTO CustomServer (Address, ServiceType) VALUES (@A, 1);", new { A = "ntp.test" }));
            // 6→7 and 7→8 gave the existing playlist row its -1 markers.
            Assert.Equal((-1L, -1L), db.QuerySingle<(long, long)>("SELECT TotalDuration, JTProgramId FROM Playlist WHERE uuid = 'p1';"));
        }

        [Fact]
        public void UpgradeStopsAtTheLastCompletedStepWhenAStepFails()
        {
            Assert.True(new UpgradeToVersion4().Upgrade());
            // The version row goes back to 1 while the 1→2 columns already exist: 1→2 fails again.
            using (var connection = Open(_appData.DbPath))
            {
                // Winding the version back makes the manager rerun 1→2 on a schema that already
                // has that step's columns.
                connection.Execute("UPDATE DBVersion SET Version = 1;");
            }

            var manager = NvDbManager.Instance;
            Assert.False(manager.Upgrade());
            // The version stays at 1, the last step that completed, and Upgrade reports false.
            Assert.Equal(1, manager.GetLastVersion());
        }
    }
}
