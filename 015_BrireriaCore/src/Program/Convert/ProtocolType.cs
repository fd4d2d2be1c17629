namespace Brireria.Core.Program.Convert
{
    /// <summary>
    /// 协议类型
    /// </summary>
    public enum ProtocolType
    {
        /// <summary>
        /// 普通协议
        /// </summary>
        Normal,
        TCP = Normal,
        NormalProtocol = Normal,
        /// <summary>
        /// 交通协议转换
        /// </summary>
        JT
    }
}
