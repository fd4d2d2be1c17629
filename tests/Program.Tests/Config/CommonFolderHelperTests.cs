/*
 * Checks that CommonFolderHelper builds config and database paths under the app-data folder in the
 * test root, creating the folders a path needs but never the file itself.
 */
using global::Config;
using Xunit;

namespace Program.Tests.Config
{
    public class CommonFolderHelperTests
    {
        [Fact]
        public void ConfigPathsLieUnderTheAppDataFolderAndCreateTheirFolders()
        {
            // Expected folder: the test root joined with the default app-data folder name.
            var appData = Path.Combine(TestAppDataFolder.Root, CommonAppConfig.DefaultAppDataFolderName);
            Assert.Equal(appData, CommonFolderHelper.DefaultAppDataFolder);

            // The second argument becomes a subfolder of Config, which is created along with it
            // while a.json is not.
            var path = CommonFolderHelper.GetConfigPath("a.json", "Sub");

            Assert.Equal(Path.Combine(appData, "Config", "Sub", "a.json"), path);
            Assert.True(Directory.Exists(Path.Combine(appData, "Config", "Sub")));
            Assert.False(File.Exists(path));
        }

        [Fact]
        public void FilePathsCreateOnlyTheirParentFolder()
        {
            var dbPath = CommonFolderHelper.DbPath;

            Assert.Equal(Path.Combine(CommonFolderHelper.DefaultAppDataFolder, "Config", "DB", "DBV2.sqlite"), dbPath);
            Assert.True(Directory.Exists(Path.GetDirectoryName(dbPath)));
            // For a file path only the DB folder is made; no directory takes the file's name.
            Assert.False(Directory.Exists(dbPath));
        }
    }
}
