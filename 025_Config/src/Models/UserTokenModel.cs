using Newtonsoft.Json;

namespace Config.Models
{
    /// <summary>
    /// 云平台登录令牌
    /// </summary>
    public class UserTokenModel
    {
        [JsonProperty("accessToken")]
        public string AccessToken { get; set; }

        /// <summary>
        /// 有效时长（秒）
        /// </summary>
        [JsonProperty("expiresIn")]
        public int ExpiresIn { get; set; }

        /// <summary>
        /// 过期时间
        /// </summary>
        public DateTime ExpiresDate { get; set; }

        /// <summary>
        /// 上次刷新时间
        /// </summary>
        public DateTime LastRefreshDate { get; set; }

        /// <summary>
        /// 按有效时长（秒）从现在起更新过期时间
        /// </summary>
        public void UpdateExpiresDate(int expiresIn)
        {
            ExpiresIn = expiresIn;
            ExpiresDate = DateTime.Now.AddSeconds(expiresIn);
        }
    }
}
