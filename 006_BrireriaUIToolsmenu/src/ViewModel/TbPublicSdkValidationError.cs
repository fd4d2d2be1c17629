namespace Brireria.UI.Toolsmenu.ViewModel
{
    /// <summary>
    /// 跟踪分析主机设置的输入校验结果
    /// </summary>
    public enum TbPublicSdkValidationError
    {
        None,
        IpFormat,
        IpInvalid = IpFormat,
        DomainFormat,
        DomainInvalid = DomainFormat,
        PortRange
    }
}
