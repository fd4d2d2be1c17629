using Brireria.Base.Log;
using Brireria.Base.Utils.Helper;
using Brireria.UI.Common.Enum;
using Brireria.UI.Common.View;
using Config;

namespace Brireria.UI.Program.AiCommon;

/// <summary>AI 任务提交前的云端登录检查：未登录时提示登录并拒绝本轮提交。</summary>
public sealed class AiCommonLoginRound
{
    /// <summary>已登录（令牌有效）返回 true；否则提示登录并返回 false。</summary>
    public bool EnsureLoggedInOrPrompt()
    {
        if (CommonAppConfig.IsCloudUserLogined)
        {
            return true;
        }

        NLogHelper.LogInfo(LogModuleType.AiBeautify, "【AiCommon】LoginRound: cloud user not logged in, prompt");
        PromptLogin();
        return false;
    }

    private static void PromptLogin()
    {
        ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Cloud_user_not_login"), ResultType.Warning);
    }
}
