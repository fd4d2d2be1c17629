namespace Brireria.BLL.Cloud.Login.Services
{
    /// <summary>
    /// AI 助手（AIGC 排队）服务
    /// </summary>
    public interface ICloudAiAgentService : ICloudService
    {
    }
}
