/*
 * Serializable record of a cloud login: token, node details and profile fields, plus two computed
 * checks excluded from JSON. The AI image check is an exact, case-sensitive match in AuthList and
 * is false when the list is null.
 */
using Newtonsoft.Json;

namespace Config.Models
{
    /// <summary>
    /// 云平台登录用户信息（令牌、节点与用户资料）
    /// </summary>
    public class CloudUserInfo
    {
        /// <summary>
        /// When this is null, IsUserTokenValid is false. Otherwise validity needs a non-empty
        /// access token and an ExpiresDate later than local now, so an ExpiresDate left at its
        /// default never counts as valid.
        /// </summary>
        public UserTokenModel UserToken { get; set; }

        /// <summary>
        /// 节点名称（区域 key）
        /// </summary>
        public string NodeName { get; set; }

        public string NodeKey { get; set; }

        /// <summary>
        /// 节点网关域名
        /// </summary>
        public string NodeHost { get; set; }

        /// <summary>
        /// 节点平台地址
        /// </summary>
        public string NodePlatformUrl { get; set; }

        public string HostUrl { get; set; }

        public string UserId { get; set; }

        public string Email { get; set; }

        public string Oid { get; set; }

        public string Username { get; set; }

        public string Name { get; set; }

        public string Mobile { get; set; }

        public string UserType { get; set; }

        public string Wid { get; set; }

        public string DistinctId { get; set; }

        /// <summary>
        /// 用户拥有的功能权限
        /// </summary>
        public List<string> AuthList { get; set; }

        /// <summary>
        /// 是否有AI生图权限
        /// </summary>
        [JsonIgnore]
        public bool HaveAigcGenerateImage => AuthList?.Contains("aigc_generateImage") ?? false;

        /// <summary>
        /// 令牌存在且未过期
        /// </summary>
        [JsonIgnore]
        public bool IsUserTokenValid => !string.IsNullOrEmpty(UserToken?.AccessToken) && UserToken.ExpiresDate > DateTime.Now;
    }
}
