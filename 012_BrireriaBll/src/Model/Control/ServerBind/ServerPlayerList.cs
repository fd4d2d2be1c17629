namespace Brireria.Bll.Model.Control.ServerBind
{
    /// <summary>
    /// 服务器 token 与要绑定的播放器
    /// </summary>
    public class ServerPlayerList
    {
        public string Token { get; set; }

        public List<PlayerInfo> PlayerList { get; set; }
    }
}
