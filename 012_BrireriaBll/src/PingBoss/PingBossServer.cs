/*
 * Wraps one CouldHttpHelper, created per instance, to fetch a RcfgxResponseV2 from a server URL
 * and to download a URL to a local file. It also maps a file name to a cache path under the fixed
 * media folder name. All three methods forward their arguments without adding logic.
 */
namespace Brireria.Bll.PingBoss
{
    public class PingBossServer
    {
        private readonly global::PingBoss.CouldHttpHelper _couldHelper;
        /// <summary>
        /// Folder name passed to CommonFolderHelper.GetCachePath, so every temp file this class
        /// resolves sits under the same cache subfolder.
        /// </summary>
        private const string _mediaName = "CouldFile";
        public PingBossServer()
        {
            _couldHelper = new global::PingBoss.CouldHttpHelper();
        }
        /// <summary>
        /// 获取远程配置最新结果
        /// </summary>
        /// <param name="serverUrl"></param>
        /// <returns></returns>
        public global::PingBoss.Mode.RcfgxResponseV2 GetRcfgxResponseNew(string serverUrl)
        {
            // The empty second argument is passed unchanged to GetObjectResponse; the typed result
            // or its failure value comes straight from the helper.
            return _couldHelper.GetObjectResponse<global::PingBoss.Mode.RcfgxResponseV2>(serverUrl, "");
        }
        /// <summary>
        /// 下载指定路径远程文件
        /// </summary>
        /// <param name="desFilePath"></param>
        /// <param name="url">http方式</param>
        /// <returns></returns>
        public bool DownLoadResponse(string desFilePath, string url)
        {
            return _couldHelper.DownLoadResponse(desFilePath, url);
        }
        /// <summary>
        /// 获取下载后临时文件路径
        /// </summary>
        /// <param name="fileName"></param>
        /// <returns></returns>
        public string GetTempFilePath(string fileName)
        {
            return Config.CommonFolderHelper.GetCachePath(fileName, _mediaName);
        }
    }
}
