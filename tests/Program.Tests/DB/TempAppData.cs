using System.Reflection;
using Brireria.Base.DB;
using Config;
using Xunit;

namespace Program.Tests.DB
{
    /// <summary>
    /// The default database path (CommonFolderHelper.DbPath) and NvDbManager's singleton are
    /// process-wide, so the tests that use them run alone, one at a time.
    /// </summary>
    [CollectionDefinition(Name, DisableParallelization = true)]
    public class LocalDbCollection
    {
        public const string Name = "LocalDb";
    }

    /// <summary>
    /// Points the local app-data folder (XDG_DATA_HOME on Linux) at a new temp folder, so the
    /// default database lands there and never in the user's folders; NvDbManager is built anew.
    /// </summary>
    public sealed class TempAppData : IDisposable
    {
        private readonly string _previous = Environment.GetEnvironmentVariable("XDG_DATA_HOME");

        public string Folder { get; } = Path.Combine(Path.GetTempPath(), "dbtest-" + Guid.NewGuid().ToString("N"));

        public TempAppData()
        {
            Directory.CreateDirectory(Folder);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Folder);
            if (!CommonFolderHelper.DbPath.StartsWith(Folder))
            {
                throw new InvalidOperationException("default DB path is not under the temp folder: " + CommonFolderHelper.DbPath);
            }
            ResetNvDbManager();
        }

        public string DbPath => CommonFolderHelper.DbPath;

        /// <summary>A database file at version 11, made by the program's own upgrade.</summary>
        public static string NewDbAtVersion11(TempAppData appData)
        {
            Assert.True(NvDbManager.Instance.Upgrade());
            return appData.DbPath;
        }

        public void Dispose()
        {
            ResetNvDbManager();
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", _previous);
            try
            {
                Directory.Delete(Folder, true);
            }
            catch (IOException)
            {
            }
        }

        private static void ResetNvDbManager() =>
            typeof(NvDbManager).GetField("_instance", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, null);
    }
}
