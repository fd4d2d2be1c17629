/*
 * Remembers two folders between runs, the log download folder and the upgrade package folder, by
 * reading and writing the shared SharePreference store under one fixed key each. A single shared
 * instance is handed out by GetInstance, and every getter and setter goes straight to the store,
 * so nothing is cached here and a value written through one caller is seen by the next read.
 */
using Brireria.Base.Utils.Helper;

namespace Brireria.Core.CommonConfig.Config
{
    /// <summary>
    /// 本机通用配置（存于 SharePreference）
    /// </summary>
    public class CommonConfigSp
    {
        private const string LogPathKey = "LogPath";
        private const string UpgradePathKey = "UpgradePath";

        private static readonly CommonConfigSp _instance = new CommonConfigSp();

        public static CommonConfigSp GetInstance() => _instance;

        /// <summary>
        /// 日志下载保存目录；未保存过时为空
        /// </summary>
        public string GetLogPath()
        {
            return SharePreference.GetInstance().TryGetValue(LogPathKey, out var path) ? path : string.Empty;
        }

        public void UpdateLogPath(string path)
        {
            // Writes under the same key that GetLogPath reads, so the next read returns this path.
            SharePreference.GetInstance().SetValue(LogPathKey, path);
        }

        /// <summary>
        /// 升级包选择目录；未保存过时为空
        /// </summary>
        public string GetUpgradePath()
        {
            return SharePreference.GetInstance().TryGetValue(UpgradePathKey, out var path) ? path : string.Empty;
        }

        public void UpdateUpgradePath(string path)
        {
            SharePreference.GetInstance().SetValue(UpgradePathKey, path);
        }
    }
}
