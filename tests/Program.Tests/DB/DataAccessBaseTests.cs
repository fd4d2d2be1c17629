/*
 * Exercises the generic DataAccessBase<T> against a real SQLite file at database version 11, which
 * TempAppData makes fresh for each test. Two thin subclasses bind it to MediaStoreEntity, keyed by
 * a string Uuid, and to a local CustomServerEntity with an integer key, an enum column and its own
 * CreatedTime. The tests cover inserts, key lookups, predicate queries translated to SQL, updates,
 * deletes and raw SQL. They show that failures come back as null, false, empty or zero rather than
 * as exceptions. The LocalDb collection keeps these tests from running alongside other users of
 * the default database path.
 */
using System.ComponentModel.DataAnnotations;
using Brireria.Base.DB.DAL.DapperData;
using Brireria.Base.DB.DAL.DBModels;
using DB.DAL.DBModels;
using Xunit;

namespace Program.Tests.DB
{
    [Collection(LocalDbCollection.Name)]
    public class DataAccessBaseTests : IDisposable
    {
        private readonly TempAppData _appData = new();
        private readonly string _dbPath;

        public DataAccessBaseTests()
        {
            // Runs the program's own upgrade in the temp app-data folder, so every table exists
            // before a test starts.
            _dbPath = TempAppData.NewDbAtVersion11(_appData);
        }

        public void Dispose() => _appData.Dispose();

        /// <summary>
        /// Adds nothing of its own: it only gives the generic base a concrete entity type and the
        /// database path.
        /// </summary>
        private sealed class MediaStoreAccess : DataAccessBase<MediaStoreEntity>
        {
            public MediaStoreAccess(string dbPath) : base(dbPath)
            {
            }
        }

        public enum ServiceKind
        {
            Service = 1,
            Cloud = 3
        }

        /// <summary>Shaped like the device part's CustomServerEntity: integer key, enum column, hidden CreatedTime.</summary>
        public class CustomServerEntity : DBBaseEntity
        {
            [Key]
            public int Id { get; set; }

            public string Address { get; set; }

            /// <summary>
            /// Hides the base class's CreatedTime with new. The Cloud check below reads back the
            /// value given at insert through this property, so this hiding property is the one that
            /// is stored.
            /// </summary>
            public new DateTime CreatedTime { get; set; }

            public ServiceKind ServiceType { get; set; }

            public string DeviceSN { get; set; }
        }

        private sealed class CustomServerAccess : DataAccessBase<CustomServerEntity>
        {
            public CustomServerAccess(string dbPath) : base(dbPath)
            {
            }
        }

        /// <summary>
        /// A FileSize of 5,000,000,000 is above Int32's 2,147,483,647, so the round trip shows that
        /// the column keeps 64-bit values. The fixed LastWriteTime shows that the seconds survive
        /// storage.
        /// </summary>
        private static MediaStoreEntity Media(string uuid, string type, string path = null) => new()
        {
            Uuid = uuid,
            Name = uuid + ".bin",
            MediaType = type,
            FilePath = path ?? "/media/" + uuid,
            FileSize = 5_000_000_000,
            IsAiGenerated = true,
            LastWriteTime = new DateTime(2024, 5, 6, 7, 8, 9)
        };

        [Fact]
        public void RepositoryOperationsRoundTripThroughTheTable()
        {
            var access = new MediaStoreAccess(_dbPath);
            Assert.NotNull(access.Insert(Media("a", "Image")));
            Assert.NotNull(access.Insert(Media("b", "Video")));
            Assert.NotNull(access.Insert(Media("c", "Audio")));

            var a = access.SelectByPrimaryKey("a");
            Assert.Equal(("a.bin", 5_000_000_000L, true, new DateTime(2024, 5, 6, 7, 8, 9)), (a.Name, a.FileSize, a.IsAiGenerated, a.LastWriteTime));

            var types = new List<string> { "Image", "Video" };
            // The predicate captures a list and calls Contains on it, which has to become a
            // membership test in SQL. Only a (Image) and b (Video) match, while c (Audio) does
            // not.
            Assert.Equal(new[] { "a", "b" }, access.Select(x => types.Contains(x.MediaType)).Select(x => x.Uuid).OrderBy(u => u));
            // Media never sets State, so matching State == 1 depends on the row being stored with
            // 1 in that column.
            Assert.Equal("c", Assert.Single(access.Select(x => x.FilePath == "/media/c" && x.State == 1)).Uuid);
            // Every row was inserted with IsAiGenerated set to true, so all 3 count.
            Assert.Equal(3, access.Count(x => x.IsAiGenerated));

            a.Name = "renamed";
            // Update finds the row by its primary key: a keeps its Uuid and only Name changes.
            Assert.True(access.Update(a));
            Assert.Equal("renamed", access.SelectByPrimaryKey("a").Name);

            Assert.True(access.Delete(x => x.Uuid == "b"));
            // Entities reads the whole table: 3 rows inserted and 1 deleted leaves 2.
            Assert.Equal(2, access.Entities.Count);

            // ExecuteWriteSql returns the number of rows changed, here 1 for the single c row. The
            // parameters bind by the property names of the anonymous object.
            Assert.Equal(1, access.ExecuteWriteSql("UPDATE MediaStore SET Md5 = @Md5 WHERE uuid = @Uuid;", new { Md5 = "m5", Uuid = "c" }));
            Assert.Equal("m5", access.QueryBySql<string>("SELECT Md5 FROM MediaStore WHERE uuid = @Uuid;", new { Uuid = "c" }).Single());
        }

        [Fact]
        public void MissingRowsAndDuplicateKeysGiveNullOrFalse()
        {
            var access = new MediaStoreAccess(_dbPath);
            Assert.NotNull(access.Insert(Media("a", "Image")));

            // A second insert of the same key fails with null; repositories then fall back to Update.
            Assert.Null(access.Insert(Media("a", "Video")));
            Assert.Null(access.SelectByPrimaryKey("missing"));
            // Update does not insert: when no row has the key, it reports false.
            Assert.False(access.Update(Media("missing", "Image")));
            Assert.False(access.Delete(x => x.Uuid == "missing"));
            // The refused duplicate left the first row as it was.
            Assert.Equal("Image", access.SelectByPrimaryKey("a").MediaType);
        }

        [Fact]
        public void UpdateRefreshesUpdateTimeAndKeepsCreatedTime()
        {
            var access = new MediaStoreAccess(_dbPath);
            var media = Media("a", "Image");
            // Both times are set in 2020, so a refreshed UpdateTime shows up as a later value.
            media.CreatedTime = new DateTime(2020, 1, 2, 3, 4, 5);
            media.UpdateTime = new DateTime(2020, 1, 2, 3, 4, 5);
            access.Insert(media);

            Assert.True(access.Update(media));

            var stored = access.SelectByPrimaryKey("a");
            Assert.Equal(new DateTime(2020, 1, 2, 3, 4, 5), stored.CreatedTime);
            // Update replaced the 2020 UpdateTime with the current time, while CreatedTime kept
            // its inserted value.
            Assert.True(stored.UpdateTime > DateTime.Now.AddMinutes(-1));
        }

        [Fact]
        public void IntegerKeyIsGeneratedAndEnumAndNullConditionsTranslate()
        {
            var access = new CustomServerAccess(_dbPath);
            var created = new DateTime(2023, 3, 4, 5, 6, 7);
            // No Id is given: the database assigns one on insert, and Insert returns an entity
            // carrying it.
            var first = access.Insert(new CustomServerEntity { Address = "ntp.test", ServiceType = ServiceKind.Service, DeviceSN = "SN1", CreatedTime = created });
            var second = access.Insert(new CustomServerEntity { Address = "cloud.test", ServiceType = ServiceKind.Cloud, CreatedTime = created });

            Assert.True(first.Id > 0);
            // Keys come out consecutive in insert order.
            Assert.Equal(first.Id + 1, second.Id);
            // The unique (Address, ServiceType) index refuses a repeat.
            Assert.Null(access.Insert(new CustomServerEntity { Address = "ntp.test", ServiceType = ServiceKind.Service }));

            // An enum value in the predicate has to translate to the stored column value, and only
            // the Cloud row matches.
            var cloud = Assert.Single(access.Select(x => x.ServiceType == ServiceKind.Cloud));
            Assert.Equal(("cloud.test", created), (cloud.Address, cloud.CreatedTime));
            // These pass only if the comparisons with null become SQL null tests, because a plain
            // comparison with NULL matches no row. The first row has DeviceSN SN1 and the second
            // has none.
            Assert.Equal(first.Id, Assert.Single(access.Select(x => x.DeviceSN != null)).Id);
            Assert.Equal(second.Id, Assert.Single(access.Select(x => x.DeviceSN == null)).Id);
            // The constant sits on the left of the comparison, and only the first row has a
            // smaller Id than the second.
            Assert.Equal(1, access.Count(x => second.Id > x.Id));
        }

        [Fact]
        public void MissingTableGivesEmptyResultsInsteadOfThrowing()
        {
            // No database was made at this path, so the MediaStore table does not exist there.
            var access = new MediaStoreAccess(Path.Combine(_appData.Folder, "empty.sqlite"));

            Assert.Null(access.Insert(Media("a", "Image")));
            Assert.Empty(access.Select(x => x.Uuid == "a"));
            Assert.Equal(0, access.Count(x => x.Uuid == "a"));
            // Entities gives null here, not an empty list.
            Assert.Null(access.Entities);
        }
    }
}
