namespace Brireria.BLL.Cloud.Login.Services
{
    /// <summary>
    /// 云平台登录服务
    /// </summary>
    public interface ILoginService : ICloudService
    {
    }
}
