/*
 * Helpers for migrating rich text from an older database. One fills in a missing display style and
 * page-switch attributes, another checks for page-switch mode, and another fills a zero widget
 * duration from the per-page time. Call EnsureLegacyPageSwitchRichTextStructure before
 * FillWidgetTotalDurationIfZero, because the total is read from the PageSwitchAttributes it
 * creates.
 */
using Brireria.Core.Program.Model.Data;
using Brireria.Core.Program.Models.Enums;
using Brireria.Core.Program.Models.JsonModel.RichText;

namespace Brireria.Bll.OldVersionUpgrade
{
    /// <summary>
    /// 旧库迁移时富文本翻页时长的处理规则
    /// </summary>
    public static class OldDbDurationMigrationPolicy
    {
        /// <summary>
        /// 翻页模式下补齐缺失的 DisplayStyle / PageSwitchAttributes
        /// </summary>
        public static void EnsureLegacyPageSwitchRichTextStructure(RichTextInfo richTextInfo)
        {
            if (richTextInfo?.Content == null)
            {
                return;
            }

            // Without a display style only the info's own type tells the mode.
            if (richTextInfo.Content.DisplayStyle == null && IsPageSwitchType(richTextInfo.Type))
            {
                // The new style copies only the type; its other settings are left at their
                // defaults.
                richTextInfo.Content.DisplayStyle = new DisplayStyle { Type = richTextInfo.Type };
            }

            if (IsRichTextPageSwitchMode(richTextInfo))
            {
                // Existing attributes are kept; new ones are created only when missing, so a
                // second call changes nothing.
                richTextInfo.Content.DisplayStyle.PageSwitchAttributes ??= new PageSwitchAttributes();
            }
        }

        /// <summary>
        /// 富文本的显示方式是否为翻页
        /// </summary>
        public static bool IsRichTextPageSwitchMode(RichTextInfo richTextInfo)
        {
            var displayStyle = richTextInfo?.Content?.DisplayStyle;
            return displayStyle != null && IsPageSwitchType(displayStyle.Type);
        }

        /// <summary>
        /// 按旧库版本规整每页停留时长（毫秒）。
        /// 哪些旧库版本存的是什么单位，本代码无从得知，故原值返回。
        /// </summary>
        public static int NormalizeArchTextPageSwitchRemainDurationMillis(int remainDuration, string databaseVersion)
        {
            // Both arguments are ignored, so the value stored in the old database is used as it
            // is.
            return remainDuration;
        }

        /// <summary>
        /// 旧库无 widget.duration 时补齐总时长：每页停留时长 × 页数（页数取已转出的图片数；没有则不补）
        /// </summary>
        public static void FillWidgetTotalDurationIfZero(WidgetData widget, RichTextInfo richTextInfo)
        {
            // A widget that already has a non-zero duration is never overwritten.
            if (widget == null || widget.Duration != 0)
            {
                return;
            }

            int remainDuration = richTextInfo?.Content?.DisplayStyle?.PageSwitchAttributes?.RemainDuration ?? 0;
            int pageCount = richTextInfo?.PictureListSource?.Count ?? 0;
            // If either the per-page time or the page count is zero, the duration stays 0.
            if (remainDuration > 0 && pageCount > 0)
            {
                // Example: 5000 ms per page over 3 pictures gives 15000. The cast to long makes
                // the multiplication run in 64 bits.
                widget.Duration = (long)remainDuration * pageCount;
            }
        }

        private static bool IsPageSwitchType(SwitchingType switchingType)
        {
            return switchingType == SwitchingType.PAGE_SWITCH || switchingType == SwitchingType.PAGE_SWITCH_TABLE;
        }
    }
}
