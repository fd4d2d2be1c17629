namespace Config.Models
{
    /// <summary>
    /// 云平台登录令牌的判定（刷新频控、令牌是否可用）
    /// </summary>
    public static class UserTokenModelExtensions
    {
        extension(UserTokenModel token)
        {
            /// <summary>
            /// 令牌非空且有效时长为正（接口刚下发的令牌尚未计算过期时间）
            /// </summary>
            public bool IsTokenValid => !string.IsNullOrEmpty(token.AccessToken) && token.ExpiresIn > 0;

            /// <summary>
            /// 今日尚未刷新，且距上次刷新已满 1 小时
            /// </summary>
            public bool CanRefreshToken => token.LastRefreshDate.Date < DateTime.Today
                                           && DateTime.Now - token.LastRefreshDate >= TimeSpan.FromHours(1);
        }
    }
}
