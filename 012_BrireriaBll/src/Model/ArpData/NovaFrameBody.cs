namespace Brireria.Bll.Model.ArpData
{
    /// <summary>
    /// 帧体：一段 TLV 数据
    /// </summary>
    public class NovaFrameBody
    {
        public NovaTlvData TlvData { get; set; }

        /// <summary>
        /// 不解密地解析帧体（命令码与错误码不加密）；格式不符时返回 null
        /// </summary>
        public static NovaFrameBody Parse(byte[] body)
        {
            var tlv = NovaTlvData.Parse(body, out _, out _);
            return tlv == null ? null : new NovaFrameBody { TlvData = tlv };
        }
    }
}
