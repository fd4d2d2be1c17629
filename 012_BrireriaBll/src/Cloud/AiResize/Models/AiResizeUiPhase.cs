namespace Brireria.BLL.Cloud.AiResize.Models
{
    /// <summary>
    /// 进度条阶段：云端处理中 / 下载并导入结果
    /// </summary>
    public enum AiResizeUiPhase
    {
        Running,
        Cloud = Running,
        Downloading,
        Download = Downloading
    }
}
