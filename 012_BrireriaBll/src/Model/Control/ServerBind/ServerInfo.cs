namespace Brireria.Bll.Model.Control.ServerBind
{
    /// <summary>
    /// 绑定云服务器时的服务器地址、账号与播放器列表
    /// </summary>
    public class ServerInfo
    {
        /// <summary>
        /// No defaults: strings and ServerMessage are null until assigned.
        /// </summary>
        public string BaseUrl { get; set; }

        public string Username { get; set; }

        public string Password { get; set; }

        public ServerPlayerList ServerMessage { get; set; }
    }
}
