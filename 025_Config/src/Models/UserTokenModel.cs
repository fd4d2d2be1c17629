/*
 * Holds a login token with lifetime bookkeeping. JSON fills AccessToken and ExpiresIn,
 * UpdateExpiresDate turns the lifetime into an absolute local expiry, and CanRefreshToken allows a
 * refresh only when the last one fell on an earlier day and at least an hour ago.
 */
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
        /// 令牌非空且有效时长为正（接口刚下发的令牌尚未计算过期时间）
        /// </summary>
        [JsonIgnore]
        public bool IsTokenValid => !string.IsNullOrEmpty(AccessToken) && ExpiresIn > 0;

        /// <summary>
        /// 今日尚未刷新，且距上次刷新已满 1 小时
        /// </summary>
        [JsonIgnore]
        public bool CanRefreshToken => LastRefreshDate.Date < DateTime.Today
                                       && DateTime.Now - LastRefreshDate >= TimeSpan.FromHours(1);

        /// <summary>
        /// 按有效时长（秒）从现在起更新过期时间
        /// </summary>
        public void UpdateExpiresDate(int expiresIn)
        {
            // With 3600, ExpiresDate becomes one hour from now. With 0, it becomes now, which
            // fails IsTokenValid and also CloudUserInfo.IsUserTokenValid.
            ExpiresIn = expiresIn;
            ExpiresDate = DateTime.Now.AddSeconds(expiresIn);
        }
    }
}
