using System.Windows;
using Brireria.Base.Log;
using Brireria.BLL.Cloud.Login.Models;
using Brireria.BLL.Cloud.Login.Services;
using Brireria.UI.Cloud.Login.Views;
using Config;
using Config.Models;

namespace Brireria.UI.Cloud.Login
{
    /// <summary>
    /// 云平台登录管理（全局唯一）：账号登录、Key+Token 登录、退出、刷新 Token 与用户信息、AI 水印配置。
    /// 登录状态保存在 CommonAppConfig.CloudUserInfo，由 012 的云服务读写。
    /// </summary>
    public sealed class CloudLoginManager
    {
        /// <summary>
        /// Lazy creates the single instance once, on first access, and is thread-safe.
        /// </summary>
        private static readonly Lazy<CloudLoginManager> _instance = new(() => new CloudLoginManager());

        public static CloudLoginManager Instance => _instance.Value;

        private readonly CloudLoginService _loginService = new CloudLoginService();
        private readonly PointsService _pointsService = new PointsService();

        private CloudLoginManager()
        {
        }

        /// <summary>
        /// 水印配置刷新后通知（预览窗口据此刷新水印）
        /// </summary>
        public event Action OnWatermarkConfigChanged;

        /// <summary>
        /// 最近一次拉取的云端水印配置；未登录或拉取失败时为 null
        /// </summary>
        public WatermarkResponse CachedWatermarkConfig { get; private set; }

        public bool IsLoggedIn()
        {
            return _loginService.IsLoggedIn();
        }

        public CloudUserInfo GetCurrentUser()
        {
            return _loginService.GetCurrentUser();
        }

        /// <summary>
        /// 读取云平台节点列表（中文区与英文区的节点，按 Key 去重）
        /// </summary>
        public async Task<List<ServerNode>> GetServerNodesAsync()
        {
            var collection = await _loginService.GetServerAddress();
            var nodes = (collection.CalranoConfig?.ZhAddress ?? new List<ServerNode>())
                .Concat(collection.CalranoConfig?.EnAddress ?? new List<ServerNode>());
            // Duplicate keys keep the first node, so a Chinese-region entry wins over an English
            // one with the same key.
            return nodes.GroupBy(n => n.Key).Select(g => g.First()).ToList();
        }

        /// <summary>
        /// 账号密码登录：先在所选节点上用密码换取 Token，再以节点 Key + Token 登录并拉取用户信息
        /// </summary>
        public async Task<LoginResult> LoginByAccountAsync(ServerNode node, string username, string password)
        {
            // The node is selected before LoginAsync so that the password is checked on that node.
            _loginService.UpdateSelectServerNode(node);
            var result = await _loginService.LoginAsync(new LoginRequest { Username = username, Password = password });
            if (!result.IsSuccess)
            {
                NLogHelper.LogWarn(LogModuleType.CloudPlatformLogin, $"账号登录失败 code={result.ErrorCode} msg={result.ErrorMessage}");
                return result;
            }

            // On failure this returns error code -1 with an empty message; the login window then
            // shows its default error text.
            if (!await _loginService.LoginByKeyAndTokenAsync(node.Key, result.UserInfo?.Token?.AccessToken))
            {
                NLogHelper.LogWarn(LogModuleType.CloudPlatformLogin, "账号登录失败：Token 登录失败");
                return LoginResult.Fail("", "-1");
            }

            NLogHelper.LogInfo(LogModuleType.CloudPlatformLogin, "账号登录成功 user=" + username);
            return result;
        }

        /// <summary>
        /// 浏览器登录：在默认浏览器中打开所选节点的登录页，登录结果经启动链接（login?token&amp;key）回到程序
        /// </summary>
        public void GotoBrowserLoginPage(ServerNode node)
        {
            _loginService.GotoBrowserLoginPage(node);
        }

        /// <summary>
        /// 使用节点 Key + Token 登录（启动链接登录）
        /// </summary>
        public Task<bool> LoginByKeyAndTokenAsync(string key, string token)
        {
            return _loginService.LoginByKeyAndTokenAsync(key, token);
        }

        /// <summary>
        /// 退出登录：清空本地 Token（在 UI 线程上执行），用户信息变化通知随之发出
        /// </summary>
        public void Logout()
        {
            NLogHelper.LogInfo(LogModuleType.CloudPlatformLogin, "云端用户退出登录");
            // Not awaited, so Logout returns before the logout has finished.
            _loginService.LogoutAsync();
        }

        /// <summary>
        /// 已登录时刷新 Token（按需，内部有频控）并刷新用户信息
        /// </summary>
        public async Task RefreshTokenAndUserInfoIfNeededAsync()
        {
            if (!IsLoggedIn())
            {
                return;
            }

            await _loginService.RefreshTokenIfNeededAsync();
            // Rechecked after the refresh; user info is fetched only while the user is still
            // logged in.
            if (IsLoggedIn())
            {
                await _loginService.RefreshUserInfoAsync();
            }
        }

        /// <summary>
        /// 拉取云端水印配置并写入全局配置；未登录或拉取失败时缓存为 null，全局配置按默认显示水印
        /// </summary>
        public async Task RefreshWatermarkConfigAsync()
        {
            WatermarkResponse config = null;
            if (IsLoggedIn())
            {
                config = await _pointsService.GetWatermarkEnabledAsync();
            }

            CachedWatermarkConfig = config;
            // No config means the watermark is on, and the position keeps its previous value.
            CommonAppConfig.AiWatermarkEnabled = config?.IsWatermarkEnabled ?? true;
            if (config != null)
            {
                CommonAppConfig.AiWatermarkPosition = config.WatermarkPosition;
            }

            NLogHelper.LogDebug(LogModuleType.CloudPlatformLogin,
                $"【AI水印】水印配置已刷新 enabled={CommonAppConfig.AiWatermarkEnabled} position={CommonAppConfig.AiWatermarkPosition} notLoggedIn={config == null}");
            // Raised on every refresh, including when the user is not logged in.
            OnWatermarkConfigChanged?.Invoke();
        }

        /// <summary>
        /// 设置云端水印开关与位置（位置 0~3）
        /// </summary>
        public Task<bool> SetWatermarkEnabledAsync(bool enable, int watermarkPosition)
        {
            return _pointsService.SetWatermarkEnabledAsync(enable, watermarkPosition);
        }

        /// <summary>
        /// 显示登录窗口（节点列表取自云平台）；不修改任何登录状态，登录结果经用户信息变化通知
        /// </summary>
        public async Task ShowLoginWindowAsync()
        {
            var nodes = await GetServerNodesAsync();
            // The owner is null when there is no current application.
            var window = new CloudLoginWindow(nodes) { Owner = Application.Current?.MainWindow };
            window.ShowDialog();
        }
    }
}
