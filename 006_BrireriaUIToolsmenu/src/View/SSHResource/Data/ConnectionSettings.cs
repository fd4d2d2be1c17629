/*
 * Plain settings object passed to Connection.Connect, holding the server address and port plus
 * password and key-file credentials.
 */
namespace Brireria.UI.Toolsmenu.View.SSHResource.Data
{
    public class ConnectionSettings
    {
        public string ServerAddress { get; set; }
        public int ServerPort { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public string KeyFilePath { get; set; }
        public string KeyFilePassphrase { get; set; }
    }
}
