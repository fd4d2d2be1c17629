using Brireria.Base.Network;
using Xunit;

namespace Program.Tests.Network
{
    /// <summary>
    /// FtpManager reaches the FTP server only through native libcurl; these cover the argument
    /// rules it checks before any native call.
    /// </summary>
    public class FtpManagerTests
    {
        private static FtpManager NewManager() => new("127.0.0.1", 21, "admin", "pwd");

        [Fact]
        public void Delete_BlankArguments_AreRejectedBeforeAnyTransfer()
        {
            var ftp = NewManager();

            Assert.Throws<ArgumentNullException>(() => ftp.DeleteFile(" ", "a.cfg"));
            Assert.Throws<ArgumentNullException>(() => ftp.DeleteFile("/cfg/", ""));
            Assert.Throws<ArgumentNullException>(() => ftp.DeleteDirectory("///", "old"));
            Assert.False(ftp.DeleteFtpFile("", ""));
        }
    }
}
