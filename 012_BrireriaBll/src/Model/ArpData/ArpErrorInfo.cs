namespace Brireria.Bll.Model.ArpData
{
    /// <summary>
    /// 失败回包的用户数据；errorCode 取值见 ArpNetworkErrorCode
    /// </summary>
    public class ArpErrorInfo
    {
        public int errorCode { get; set; }

        public string Error { get; set; }
    }
}
