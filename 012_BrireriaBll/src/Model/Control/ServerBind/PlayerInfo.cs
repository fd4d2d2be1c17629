namespace Brireria.Bll.Model.Control.ServerBind
{
    /// <summary>
    /// 云服务器上的一个播放器
    /// </summary>
    public class PlayerInfo
    {
        /// <summary>
        /// No defaults: every field is null until assigned.
        /// </summary>
        public string Identifier { get; set; }

        public string PlayerIdentifier { get; set; }

        public string Name { get; set; }

        public bool IsUsed { get; set; }
    }
}
