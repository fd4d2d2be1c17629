using System.Runtime.CompilerServices;

namespace Program.Tests.Config
{
    /// <summary>
    /// CommonFolderHelper creates its folders under LocalApplicationData, which on Linux follows
    /// XDG_DATA_HOME. Pointing it at a temp folder for the whole test run keeps every test out of
    /// the real home.
    /// </summary>
    internal static class TestAppDataFolder
    {
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "ProgramTests-" + Guid.NewGuid().ToString("N"));

        [ModuleInitializer]
        internal static void Initialize()
        {
            Directory.CreateDirectory(Root);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Root);
        }
    }
}
