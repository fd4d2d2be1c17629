/*
 * Holds one process-wide startup upgrade mode as static state. SetMode changes it and raises
 * ModeChanged only when the value actually differs. Listeners then read ShowPromptText or call
 * GetPromptTexts, which returns localized upgrade texts only in LegacyDbMigration mode and empty
 * strings in every other mode.
 */
using System;
using Brireria.Base.Utils.Helper;

namespace Main.Startup
{
    public static class StartupUpgradeCoordinator
    {
        /// <summary>当前升级模式，由各服务执行前写入。</summary>
        public static StartupUpgradeMode CurrentMode { get; private set; } = StartupUpgradeMode.None;

        /// <summary>当前模式是否应在提示文本区域显示升级文案。</summary>
        public static bool ShowPromptText => CurrentMode == StartupUpgradeMode.LegacyDbMigration;

        /// <summary>模式发生变更时触发，通知视图层刷新文本显示。</summary>
        public static event Action ModeChanged;

        /// <summary>设置当前升级模式并触发变更通知。</summary>
        public static void SetMode(StartupUpgradeMode mode)
        {
            if (CurrentMode == mode) return;
            CurrentMode = mode;
            // Handlers run synchronously on whatever thread called SetMode, after CurrentMode
            // already holds the new value.
            ModeChanged?.Invoke();
        }

        /// <summary>
        /// 返回当前阶段要在提示区展示的文本（主文案 + 小字详情）。
        /// 仅 LegacyDbMigration 返回升级文案；其他模式返回空字符串（保持提示区静默）。
        /// </summary>
        public static (string PromptText, string SubText) GetPromptTexts()
        {
            if (!ShowPromptText)
            {
                return (string.Empty, string.Empty);
            }

            // 主文案：读资源 Text_Self_Upgrading
            var mainText = ResourceDictionaryManager.GetResource("Text_Self_Upgrading", null);

            // 小字详情：读资源 SelfProgramUpgradeTooltip
            var subText = ResourceDictionaryManager.GetResource("SelfProgramUpgradeTooltip", null);

            return (mainText, subText);
        }
    }
}
