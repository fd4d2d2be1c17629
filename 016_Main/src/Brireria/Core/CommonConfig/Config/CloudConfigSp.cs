/*
 * Saves the cloud user as JSON under one preference key and reads it back, returning an empty user
 * whenever nothing usable is stored.
 */
using Brireria.Base.Utils.Helper;
using Config.Models;
using Newtonsoft.Json;

namespace Brireria.Core.CommonConfig.Config
{
    /// <summary>
    /// 云端登录用户（存于 SharePreference，启动时恢复）
    /// </summary>
    public class CloudConfigSp
    {
        private const string UserInfoKey = "CloudUserInfo";

        private static readonly CloudConfigSp _instance = new CloudConfigSp();

        public static CloudConfigSp GetInstance() => _instance;

        /// <summary>
        /// 上次保存的用户；未保存过或内容无法解析时为空用户（未登录）
        /// </summary>
        public CloudUserInfo GetUserInfo()
        {
            // A missing key and a blank string both fall through to a new empty user.
            if (SharePreference.GetInstance().TryGetValue(UserInfoKey, out var json) && !string.IsNullOrWhiteSpace(json))
            {
                try
                {
                    // The literal JSON null deserializes to null, which also becomes an empty
                    // user.
                    return JsonConvert.DeserializeObject<CloudUserInfo>(json) ?? new CloudUserInfo();
                }
                catch (JsonException)
                {
                }
            }

            return new CloudUserInfo();
        }

        public void SaveUserInfo(CloudUserInfo userInfo)
        {
            SharePreference.GetInstance().SetValue(UserInfoKey, JsonConvert.SerializeObject(userInfo));
        }
    }
}
