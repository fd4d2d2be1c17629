/*
 * Describes one package download: source URL, expected MD5 and local save path, all defaulting to
 * empty strings.
 */
namespace Brireria.Bll.Model.Upgrade
{
    /// <summary>
    /// 升级包下载请求：下载地址、期望的 MD5 与最终保存路径
    /// </summary>
    public class DownloadRequest
    {
        public string Url { get; set; } = string.Empty;

        public string MD5 { get; set; } = string.Empty;

        public string LocalPath { get; set; } = string.Empty;
    }
}
