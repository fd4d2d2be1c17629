/*
 * Holds resource key names as string constants, each equal to its own identifier through nameof,
 * so renaming a constant also changes the key string it yields and the matching x:Key in the
 * language dictionaries must change with it. Callers pass these constants wherever a resource
 * lookup wants a key name instead of writing string literals.
 */
namespace Brireria.UI.Program.Resources.String
{
    /// <summary>
    /// 语言资源键名（与 Language/*.xaml 中的 x:Key 一致）
    /// </summary>
    public static class KeyNames
    {
        /// <summary>
        /// nameof makes the value the member's own name as text, e.g. AiBeautify_ExitUnfinished
        /// yields "AiBeautify_ExitUnfinished"; being const, the value is compiled into each calling
        /// assembly, so a change only takes effect after those callers are rebuilt.
        /// </summary>
        public const string AiBeautify_ExitUnfinished = nameof(AiBeautify_ExitUnfinished);
        public const string AiBeautify_Overlay_Elapsed = nameof(AiBeautify_Overlay_Elapsed);
        public const string AiBeautify_Overlay_FailBeautify = nameof(AiBeautify_Overlay_FailBeautify);
        public const string AiBeautify_Overlay_RetryBeautify = nameof(AiBeautify_Overlay_RetryBeautify);
        public const string AiBeautify_Overlay_Revert = nameof(AiBeautify_Overlay_Revert);
        public const string AiBeautify_Overlay_Step0 = nameof(AiBeautify_Overlay_Step0);
        public const string AiBeautify_Overlay_Step1 = nameof(AiBeautify_Overlay_Step1);
        public const string AiBeautify_Overlay_Step2 = nameof(AiBeautify_Overlay_Step2);
        public const string AiBeautify_Overlay_Step3 = nameof(AiBeautify_Overlay_Step3);
        public const string AiBeautify_Overlay_Step4 = nameof(AiBeautify_Overlay_Step4);
        public const string AiBeautify_Overlay_SubmittingSubtitle = nameof(AiBeautify_Overlay_SubmittingSubtitle);
        public const string AiBeautify_Overlay_Title = nameof(AiBeautify_Overlay_Title);
        public const string AiBeautify_SaveFailedRetry = nameof(AiBeautify_SaveFailedRetry);
        public const string AiBeautify_WaitPreviousTask = nameof(AiBeautify_WaitPreviousTask);
        /// <summary>
        /// Unlike the AiBeautify_ and AiResize_ keys, this key has no feature-specific prefix.
        /// </summary>
        public const string AiCommon_Overlay_Cancel = nameof(AiCommon_Overlay_Cancel);
        public const string AiResize_ExitUnfinished = nameof(AiResize_ExitUnfinished);
        public const string ScreenCtl_CopyClipboard = nameof(ScreenCtl_CopyClipboard);
        public const string ScreenCtl_CopyClipboard_Fail = nameof(ScreenCtl_CopyClipboard_Fail);
    }
}
