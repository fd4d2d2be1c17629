/*
 * Checks that NLogHelper, after Init with a fresh folder, writes info and error entries into one
 * .log file there, including level, module name and exception text.
 */
using Brireria.Base.Log;
using Xunit;

namespace Program.Tests.Config
{
    public class NLogHelperTests
    {
        [Fact]
        public void InitThenLogWritesALineWithLevelAndModuleIntoTheFolder()
        {
            // A unique folder per run, so the single-file check sees only this test's log.
            var folder = Path.Combine(Path.GetTempPath(), "nlog-" + Guid.NewGuid().ToString("N"));
            var text = "hello " + Guid.NewGuid().ToString("N");

            NLogHelper.Init(folder);
            NLogHelper.LogInfo(LogModuleType.Threading, text);
            NLogHelper.LogError(text + " failed", new FormatException("boom"));
            // Flushes buffered log targets so the entries are on disk before the file is read.
            NLog.LogManager.Flush();

            var file = Assert.Single(Directory.GetFiles(folder, "*.log"));
            string content;
            // FileShare.ReadWrite lets the file be opened while NLog may still hold it open for
            // writing.
            using (var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var reader = new StreamReader(stream))
            {
                content = reader.ReadToEnd();
            }

            // Fields are separated by pipes: level, then module name, then the message.
            Assert.Contains("|INFO|Threading|" + text, content);
            Assert.Contains("|ERROR|", content);
            Assert.Contains("FormatException: boom", content);
        }
    }
}
