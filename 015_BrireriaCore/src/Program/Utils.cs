/*
 * Computes and normalizes playback durations for playlist pages (SceneData) and the widgets on
 * them, and rewrites widget data in place for compatibility. NormalizeWidgetRepeatCount folds a
 * repeat count above one into the widget's duration. NormalizeWidgetPageSwitchRemainDuration
 * scales small per-page times from seconds to milliseconds. A page's duration is the largest
 * widget duration, and a container counts as one block whose widgets are summed.
 * GetTotalDurationByPlayListData adds these per page, while the two Recalculate methods cache the
 * result in CalculatedDuration and, for TIMES pages, may also overwrite Duration. Measuring a page
 * can itself fold that page's widget repeat counts, so every duration read may mutate widgets.
 */
using Brireria.Base.Log;
using Brireria.Core.Program.Model.Data;
using Brireria.Core.Program.Models.Enums;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Brireria.Core.Program
{
    /// <summary>
    /// Holds no state of its own: every method reads or writes only the playlist, page and widget
    /// objects passed in, so callers own all the data these methods change.
    /// </summary>
    public static class Utils
    {
        /// <summary>
        /// 判断媒体是否为按时长播放
        /// </summary>
        /// <param name="rules">播放规则字符串（如 "TIMES" "DURATION" 等）</param>
        /// <returns>如果规则是 "DURATION" 则返回 true，否则返回 false（包括 null、空字符串或 TIMES 等）</returns>
        /// <remarks>
        /// 播放规则说明：
        /// - TIMES：按次数播放媒体
        /// - DURATION：按持续时间播放媒体
        /// </remarks>
        public static bool IsDurationRule(string rules)
        {
            // Null, empty or whitespace-only rules are not DURATION; the match ignores case
            // through ToUpper, so "duration" also returns true.
            if (string.IsNullOrWhiteSpace(rules))
            {
                return false;
            }
            return rules.ToUpper() == "DURATION";
        }

        /// <summary>
        /// 判断媒体是否为按次数播放
        /// </summary>
        /// <param name="rules">播放规则字符串（如 "TIMES" "DURATION" 等）</param>
        /// <returns>如果规则是 "TIMES" 则返回 true；null/空则默认返回 true（默认按次数播放）</returns>
        /// <remarks>
        /// 播放规则说明：
        /// - TIMES：按次数播放媒体（默认）
        /// - DURATION：按持续时间播放媒体
        /// </remarks>
        public static bool IsTimesRule(string rules)
        {
            // 如果规则为空或null，默认为按次数播放
            if (string.IsNullOrWhiteSpace(rules))
            {
                // An empty rule counts as TIMES here but not as DURATION in IsDurationRule,
                // whereas an unknown non-empty rule such as "FOO" makes both methods return false.
                return true;
            }
            string rulesUpper = rules.ToUpper();
            // TIMES_COMPLETE is a times rule as well, so both spellings take the
            // multiply-by-repeat-count paths elsewhere in this class.
            return (rulesUpper == "TIMES" || rulesUpper == "TIMES_COMPLETE");
        }

        /// <summary>
        /// 将节目规则转换为设备支持的规则格式
        /// </summary>
        /// <param name="currentRule">当前规则</param>
        /// <param name="isSupportPageDuration">设备是否支持页面时长</param>
        /// <returns>转换后的规则字符串</returns>
        public static string ConvertRuleForDevice(string currentRule, bool isSupportPageDuration)
        {
            if (string.IsNullOrWhiteSpace(currentRule))
            {
                // A missing rule falls back to TIMES, which matches the empty-rule default in
                // IsTimesRule.
                return "TIMES"; // 默认值
            }

            // Upper-casing first lets lower- or mixed-case rules from stored data match the
            // constants below.
            string upperRule = currentRule.ToUpper();

            // 如果当前是DURATION类型，保持不变
            if (upperRule == "DURATION")
            {
                // DURATION passes through unchanged whether or not the device supports page
                // duration.
                return "DURATION";
            }

            // 如果不支持页面时长，且当前是TIMES或TIMES_COMPLETE，则统一转换为TIMES
            if (!isSupportPageDuration)
            {
                // Without page-duration support the device only gets TIMES: "times_complete"
                // becomes "TIMES".
                if (upperRule == "TIMES" || upperRule == "TIMES_COMPLETE")
                {
                    return "TIMES";
                }
            }
            else
            {
                // 如果支持页面时长，保持TIMES_COMPLETE不变
                if (upperRule == "TIMES" || upperRule == "TIMES_COMPLETE")
                {
                    // With support, a plain TIMES is also promoted to TIMES_COMPLETE, so both
                    // times spellings map to the same value.
                    return "TIMES_COMPLETE";
                }
            }

            // Reached only for a non-empty rule other than DURATION, TIMES and TIMES_COMPLETE,
            // which is sent to the device as TIMES.
            return "TIMES"; // 默认返回TIMES
        }

        /// <summary>
        /// Returns one entry per direct widget and one per container that has Contents, and an
        /// empty list when the item or its page is null. A null widget still adds an entry of 0, so
        /// callers that check Count can see widgets present even when every duration is zero.
        /// </summary>
        private static List<long> CollectWidgetDurations(SceneData item)
        {
            List<long> widgetDurations = new List<long>();
            if (item?.Page == null)
            {
                return widgetDurations;
            }

            // 1️⃣ 处理直接包含的媒体（Widgets）
            if (item.Page.Widgets != null)
            {
                foreach (var widget in item.Page.Widgets)
                {
                    long widgetDuration = NormalizeWidgetRepeatCountInCalculation(widget);
                    widgetDurations.Add(widgetDuration);
                }
            }

            // 2️⃣ 处理容器内的媒体（WidgetContainers）
            // 容器视为一个独立媒体块，容器内所有组件时长累加
            if (item.Page.WidgetContainers != null)
            {
                foreach (var container in item.Page.WidgetContainers)
                {
                    // A container whose Contents is null adds no entry at all, while one with
                    // Contents but null Widgets still adds an entry of 0.
                    if (container != null && container.Contents != null)
                    {
                        // The container's widgets are summed, not maxed: widgets of 2000ms and
                        // 4000ms give one 6000ms block, which then competes with the direct
                        // widgets in the caller's Max.
                        long containerDuration = 0;
                        if (container.Contents.Widgets != null)
                        {
                            foreach (var widget in container.Contents.Widgets)
                            {
                                long widgetDuration = NormalizeWidgetRepeatCountInCalculation(widget);
                                containerDuration += widgetDuration;
                            }
                        }

                        // 容器作为一个整体，添加到 widgetDurations 中
                        widgetDurations.Add(containerDuration);
                    }
                }
            }

            return widgetDurations;
        }

        /// <summary>
        /// Gives the duration one widget contributes to a page. As a side effect it folds a
        /// non-video repeat count above one into Duration, so the first measurement changes the
        /// widget and later ones read the folded value.
        /// </summary>
        private static long NormalizeWidgetRepeatCountInCalculation(WidgetData widget)
        {
            if (widget == null)
            {
                return 0;
            }

            // A missing repeat count means one play.
            long repeatCount = widget.RepeatCount ?? 1;

            //视频类型不参与兼容处理，直接返回原始时长
            if (widget.Type == MediaTypeEnum.VIDEO.ToString())
            {
                // Video keeps its raw Duration and its RepeatCount is left as it is here, so a
                // video with RepeatCount 3 and Duration 10000 still contributes 10000.
                return widget.Duration;
            }

            // With a repeat count of 1 or less this product is the result; a count of 0 makes the
            // widget contribute 0.
            long calculatedDuration = widget.Duration * repeatCount;

            // Example: Duration 2000ms and RepeatCount 3 become Duration 6000ms and RepeatCount 1,
            // and 6000 is returned; a second call then sees count 1 and returns the same 6000, so
            // repeated measuring does not multiply again.
            if (repeatCount > 1)
            {
                long originalDuration = widget.Duration;
                long originalRepeatCount = repeatCount;
                widget.Duration = originalDuration * originalRepeatCount;
                widget.RepeatCount = 1;
                Brireria.Base.Log.NLogHelper.LogWarn($"播放时长：兼容处理 {widget.Name} - 原时长: {originalDuration}ms, 原重复次数: {originalRepeatCount}, 已自动转换：时长 {widget.Duration}ms, 重复次数 1");
                calculatedDuration = widget.Duration;
            }

            return calculatedDuration;
        }

        /// <summary>
        /// Playlist-wide pass of the same repeat-count folding, applied to direct and container
        /// widgets. Widgets whose RepeatCount is null, 1 or less are left untouched, so running the
        /// pass again changes nothing.
        /// </summary>
        public static void NormalizeWidgetRepeatCount(PlayListData playListData)
        {
            if (playListData == null || playListData.SceneItems == null)
            {
                return;
            }

            int convertedCount = 0;
            foreach (SceneData item in playListData.SceneItems)
            {
                if (item?.Page == null)
                {
                    continue;
                }

                if (item.Page.Widgets != null)
                {
                    foreach (WidgetData widget in item.Page.Widgets)
                    {
                        if (widget == null)
                        {
                            continue;
                        }

                        // Only an explicit count above one is converted; a null count is not set
                        // to 1 here.
                        if (widget.RepeatCount.HasValue && widget.RepeatCount.Value > 1)
                        {
                            // Unlike the calculation path, video widgets get RepeatCount reset to
                            // 1 here while their Duration stays as it was.
                            if (widget.Type == MediaTypeEnum.VIDEO.ToString())
                            {
                                widget.RepeatCount = 1;
                                convertedCount++;
                                NLogHelper.LogDebug($"兼容处理：视频媒体 {widget.Name} 丢弃历史次数，保持时长 {widget.Duration}ms，次数重置为1");
                            }
                            else
                            {
                                long originalDuration = widget.Duration;
                                long originalRepeatCount = widget.RepeatCount.Value;
                                // Non-video example: 5000ms × 4 becomes Duration 20000ms and
                                // RepeatCount 1.
                                widget.Duration = originalDuration * originalRepeatCount;
                                widget.RepeatCount = 1;
                                convertedCount++;
                                NLogHelper.LogDebug($"兼容处理：媒体 {widget.Name} 次数转换：时长 {originalDuration}ms × 次数 {originalRepeatCount} = {widget.Duration}ms，次数已设置为1");
                            }
                        }
                    }
                }

                if (item.Page.WidgetContainers != null)
                {
                    foreach (WidgetContainerData container in item.Page.WidgetContainers)
                    {
                        if (container?.Contents?.Widgets == null)
                        {
                            continue;
                        }

                        foreach (WidgetData widget in container.Contents.Widgets)
                        {
                            if (widget == null)
                            {
                                continue;
                            }

                            if (widget.RepeatCount.HasValue && widget.RepeatCount.Value > 1)
                            {
                                if (widget.Type == MediaTypeEnum.VIDEO.ToString())
                                {
                                    widget.RepeatCount = 1;
                                    convertedCount++;
                                    NLogHelper.LogDebug($"兼容处理：容器内视频媒体 {widget.Name} 丢弃历史次数，保持时长 {widget.Duration}ms，次数重置为1");
                                }
                                else
                                {
                                    long originalDuration = widget.Duration;
                                    long originalRepeatCount = widget.RepeatCount.Value;
                                    widget.Duration = originalDuration * originalRepeatCount;
                                    widget.RepeatCount = 1;
                                    convertedCount++;
                                    NLogHelper.LogDebug($"兼容处理：容器内媒体 {widget.Name}  次数转换：时长 {originalDuration}ms × 次数 {originalRepeatCount} = {widget.Duration}ms，次数已设置为1");
                                }
                            }
                        }
                    }
                }
            }

            // The summary is logged only when at least one widget was changed, covering both video
            // resets and folded durations.
            if (convertedCount > 0)
            {
                NLogHelper.LogInfo($"兼容处理完成：节目 {playListData.Name} 共转换 {convertedCount} 个媒体的次数为时长");
            }
        }

        /// <summary>
        /// 将旧版本分页媒体的“每页时长”从秒转换为毫秒。
        /// </summary>
        public static void NormalizeWidgetPageSwitchRemainDuration(PlayListData playListData)
        {
            if (playListData == null || playListData.SceneItems == null)
            {
                return;
            }

            int convertedCount = 0;
            // Walks direct and container widgets in page order. The yielded widgets can be null,
            // which is why each one is checked before conversion.
            foreach (WidgetData widget in EnumerateWidgets(playListData))
            {
                if (widget != null)
                {
                    convertedCount += NormalizeWidgetPageSwitchRemainDuration(widget);
                }
            }

            if (convertedCount > 0)
            {
                NLogHelper.LogInfo($"兼容处理完成：节目 {playListData.Name} 共转换 {convertedCount} 个分页媒体的每页时长为毫秒");
            }
        }

        /// <summary>
        /// Lazy iterator over every widget of every page. Pages without a Page and containers
        /// without Contents.Widgets are skipped, but null entries inside widget lists are yielded
        /// as they are.
        /// </summary>
        private static IEnumerable<WidgetData> EnumerateWidgets(PlayListData playListData)
        {
            foreach (SceneData sceneItem in playListData.SceneItems)
            {
                if (sceneItem?.Page == null)
                {
                    continue;
                }

                if (sceneItem.Page.Widgets != null)
                {
                    foreach (WidgetData widget in sceneItem.Page.Widgets)
                    {
                        yield return widget;
                    }
                }

                if (sceneItem.Page.WidgetContainers != null)
                {
                    foreach (WidgetContainerData container in sceneItem.Page.WidgetContainers)
                    {
                        if (container?.Contents?.Widgets != null)
                        {
                            foreach (WidgetData widget in container.Contents.Widgets)
                            {
                                yield return widget;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns 1 when this widget's per-page time was converted and 0 otherwise, so the caller
        /// can sum the results into a count.
        /// </summary>
        private static int NormalizeWidgetPageSwitchRemainDuration(WidgetData widget)
        {
            if (string.IsNullOrWhiteSpace(widget.Type))
            {
                return 0;
            }

            try
            {
                // Enum.TryParse without the ignore-case flag is case-sensitive, so a Type that
                // does not exactly match a MediaTypeEnum name is skipped.
                if (!Enum.TryParse(widget.Type, out Models.Enums.MediaTypeEnum mediaType))
                {
                    return 0;
                }

                // Each media type reads its own metadata shape to find the page-switch settings;
                // types not listed need no conversion and count as 0.
                return mediaType switch
                {
                    Models.Enums.MediaTypeEnum.RICH_TEXT or Models.Enums.MediaTypeEnum.ARCH_TEXT
                        => NormalizeRichTextPageSwitchRemainDuration(widget),
                    Models.Enums.MediaTypeEnum.TABLE => NormalizeTablePageSwitchRemainDuration(widget),
                    Models.Enums.MediaTypeEnum.DATABASE => NormalizeDataBasePageSwitchRemainDuration(widget),
                    Models.Enums.MediaTypeEnum.RT_MEDIA => NormalizeRealTimePageSwitchRemainDuration(widget),
                    Models.Enums.MediaTypeEnum.SIMPLE_RSS => NormalizeRssPageSwitchRemainDuration(widget),
                    Models.Enums.MediaTypeEnum.COLORFUL_TEXT => NormalizeColorfulTextPageSwitchRemainDuration(widget),
                    Models.Enums.MediaTypeEnum.OfficeControl => NormalizeOfficePageSwitchRemainDuration(widget),
                    _ => 0
                };
            }
            catch (Exception ex)
            {
                // A failure on one widget is logged and counted as 0, so the loop in the caller
                // goes on with the other widgets.
                Brireria.Base.Log.NLogHelper.LogError($"兼容处理：分页每页时长转换失败，媒体 {widget.Name} (UUID: {widget.Uuid})", ex);
                return 0;
            }
        }

        private static int NormalizeRichTextPageSwitchRemainDuration(WidgetData widget)
        {
            var info = widget.GetMetadata<Models.JsonModel.RichText.RichTextInfo>();
            return NormalizeDisplayStylePageSwitchRemainDuration(widget, info?.Content?.DisplayStyle);
        }

        private static int NormalizeTablePageSwitchRemainDuration(WidgetData widget)
        {
            // A table whose OriginalType is DATABASE is read with the database metadata shape
            // instead of the table shape.
            if (widget.OriginalType == Models.Enums.MediaTypeEnum.DATABASE.ToString())
            {
                return NormalizeDataBasePageSwitchRemainDuration(widget);
            }

            var info = widget.GetMetadata<Models.JsonModel.Table.TableInfo>();
            return NormalizeDisplayStylePageSwitchRemainDuration(widget, info?.Content?.DisplayStyle);
        }

        private static int NormalizeDataBasePageSwitchRemainDuration(WidgetData widget)
        {
            var info = widget.GetMetadata<Models.JsonModel.DataBase.DataBaseInfos>();
            return NormalizeDisplayStylePageSwitchRemainDuration(widget, info?.Content?.DisplayStyle);
        }

        private static int NormalizeRealTimePageSwitchRemainDuration(WidgetData widget)
        {
            var info = widget.GetMetadata<Models.JsonModel.WeatherMedia.RealTimeMedia.RealTimeMediaInfo>();
            return NormalizeDisplayStylePageSwitchRemainDuration(widget, info?.DisplayStyle);
        }

        private static int NormalizeRssPageSwitchRemainDuration(WidgetData widget)
        {
            var info = widget.GetMetadata<Models.JsonModel.RSS.RssMediaInfo>();
            return NormalizeDisplayStylePageSwitchRemainDuration(widget, info?.DisplayStyle);
        }

        /// <summary>
        /// Colorful text keeps its page-switch settings under ContentInfo, not under a display
        /// style, so it bypasses the shared display-style helper.
        /// </summary>
        private static int NormalizeColorfulTextPageSwitchRemainDuration(WidgetData widget)
        {
            var info = widget.GetMetadata<Models.JsonModel.ColorfulText.ColorfulTextMediaInfo>();
            var displayStyle = info?.ContentInfo?.PageSwitchAttributes;
            // Conversion applies when either the outer Type or ContentInfo.Type is a page-switch
            // type; if PageSwitchAttributes is missing the widget is skipped before either type is
            // read.
            if (displayStyle == null || (!IsPageSwitchType(info.Type) && !IsPageSwitchType(info.ContentInfo.Type)))
            {
                return 0;
            }

            return NormalizePageSwitchRemainDuration(widget, displayStyle);
        }

        private static int NormalizeOfficePageSwitchRemainDuration(WidgetData widget)
        {
            var officeData = widget.GetMetadata<Models.JsonModel.Office.OfficeData>();
            if (officeData == null || !IsPageSwitchType(officeData.Type))
            {
                return 0;
            }

            long oldValue = officeData.OnePageDuration;
            // Same seconds test as NormalizePageSwitchRemainDuration, applied to the single
            // OnePageDuration field: 5 becomes 5000, while 0 and 100 or more stay as they are.
            if (oldValue <= 0 || oldValue >= 100)
            {
                return 0;
            }

            officeData.OnePageDuration = oldValue * 1000;
            Brireria.Base.Log.NLogHelper.LogDebug($"兼容处理：Office媒体 {widget.Name} (UUID: {widget.Uuid}) 每页时长转换：{oldValue}秒 -> {officeData.OnePageDuration}毫秒");
            return 1;
        }

        /// <summary>
        /// Shared path for metadata that holds a DisplayStyle: conversion happens only when
        /// page-switch attributes exist and the display style's Type is a page-switch type.
        /// </summary>
        private static int NormalizeDisplayStylePageSwitchRemainDuration(
            WidgetData widget,
            Models.JsonModel.RichText.DisplayStyle displayStyle)
        {
            if (displayStyle?.PageSwitchAttributes == null || !IsPageSwitchType(displayStyle.Type))
            {
                return 0;
            }

            return NormalizePageSwitchRemainDuration(widget, displayStyle.PageSwitchAttributes);
        }

        /// <summary>
        /// Values from 1 to 99 are taken as seconds and multiplied by 1000; 0, negative values and
        /// 100 or more are taken as milliseconds already. For example, 8 becomes 8000, and a second
        /// run sees 8000 and leaves it, so the pass can be repeated safely.
        /// </summary>
        private static int NormalizePageSwitchRemainDuration(
            WidgetData widget,
            Models.JsonModel.RichText.PageSwitchAttributes pageSwitchAttributes)
        {
            int oldValue = pageSwitchAttributes.RemainDuration;
            if (oldValue <= 0 || oldValue >= 100)
            {
                return 0;
            }

            pageSwitchAttributes.RemainDuration = oldValue * 1000;
            Brireria.Base.Log.NLogHelper.LogDebug($"兼容处理：媒体 {widget.Name} (UUID: {widget.Uuid}) 分页每页时长转换：{oldValue}秒 -> {pageSwitchAttributes.RemainDuration}毫秒");
            return 1;
        }

        /// <summary>
        /// PAGE_SWITCH and PAGE_SWITCH_TABLE are the only switching modes with a per-page time to
        /// convert.
        /// </summary>
        private static bool IsPageSwitchType(Models.Enums.SwitchingType switchingType)
        {
            return switchingType == Models.Enums.SwitchingType.PAGE_SWITCH ||
                   switchingType == Models.Enums.SwitchingType.PAGE_SWITCH_TABLE;
        }

        private static bool IsPageSwitchType(string switchingType)
        {
            // Text that does not parse, including null, counts as not page-switch.
            return Enum.TryParse(switchingType, out Models.Enums.SwitchingType parsedType) &&
                   IsPageSwitchType(parsedType);
        }

        /// <summary>
        /// Sums the playback time of all pages in milliseconds. With recalculateAll false, a
        /// positive cached CalculatedDuration is reused instead of recomputing from widgets.
        /// Computing a page can update its CalculatedDuration and fold widget repeat counts.
        /// </summary>
        public static long GetTotalDurationByPlayListData(PlayListData playListData, bool recalculateAll = false)
        {
            long totalDuration = 0;
            if (playListData != null && playListData.SceneItems != null)
            {
                foreach (var item in playListData.SceneItems)
                {
                    if (item != null && item.Page != null)
                    {
                        // 如果当前媒体是按时长播放的media（Rules = "DURATION"）或JT网关节目，
                        // 不进行播放时长计算，直接使用用户输入的Duration值。
                        // JT节目虽然可能使用TIMES规则，但播放时长和媒体时长没有关系，需要绕过时长计算逻辑，
                        // 所以在PlayListData层面提前判断，避免进入GetTotalDurationBySceneItem导致Duration被覆盖为0。
                        if (Utils.IsDurationRule(item.Rules) || playListData.ProgramType.IsJtProgram())
                        {
                            // 对于DURATION规则或JT节目，直接使用Duration字段的值，不进行计算
                            if (item.Duration.HasValue)
                            {
                                // DURATION pages and every page of a JT program add the stored
                                // Duration as entered; a page whose Duration is null adds nothing.
                                totalDuration += item.Duration.Value;
                            }
                            // 如果Duration为空，跳过该媒体（不计算时长）
                        }
                        else
                        {
                            // 对于TIMES规则或空规则，需要根据业务逻辑计算时长

                            long calculatedDuration = 0;
                            // Forcing recalculation ignores any cached per-round value and
                            // remeasures widgets, which also refreshes CalculatedDuration.
                            if (recalculateAll)
                            {
                                calculatedDuration = GetTotalDurationBySceneItem(item);
                            }
                            else
                            {
                                if (item.CalculatedDuration.HasValue && item.CalculatedDuration.Value > 0)
                                {
                                    // The cache holds one round (the widget maximum), so it is
                                    // multiplied by the page repeat count: 5000ms cached with
                                    // RepeatCount 3 adds 15000ms.
                                    calculatedDuration = item.CalculatedDuration.Value * item.RepeatCount;
                                }
                                else
                                {
                                    calculatedDuration = GetTotalDurationBySceneItem(item);
                                }
                            }

                            // A zero or missing cache falls back to a full computation, so a page
                            // with no widgets is recomputed on every call.
                            totalDuration += calculatedDuration;
                        }
                    }
                }
            }
            return totalDuration;
        }

        /// <summary>
        /// Returns one page's total time and refreshes its CalculatedDuration as one round's value.
        /// The item must not be null, because the AI guard reads it straight away.
        /// </summary>
        public static long GetTotalDurationBySceneItem(SceneData item)
        {
            long calculatedDuration = 0;;
            // AI美化图片模式直接用节目duration；重算会被多媒体撑大，存库的duration会随之变大且UI如实展示。
            if (GuardAiBeautifyPictureModeDuration(item))
            {
                // In AI beautify picture mode the widgets are not measured; a page without a
                // Duration counts as 0.
                if (!item.Duration.HasValue)
                {
                    return 0;
                }
                // Times rules, including an empty rule, multiply by the repeat count with a floor
                // of 1: Duration 10000 with RepeatCount 0 gives 10000, and with 2 gives 20000.
                return IsTimesRule(item.Rules)
                    ? item.Duration.Value * Math.Max(1, item.RepeatCount)
                    : item.Duration.Value;
            }
            List<long> widgetDurations = new List<long>();
            long repeatCount = item.RepeatCount;
            bool isByTimes = Utils.IsTimesRule(item.Rules);

            //按次数播放，时长不叠加
            widgetDurations = Utils.CollectWidgetDurations(item);
            // Example: direct widgets of 3000 and 5000 plus a container totalling 6000 give a max
            // of 6000, which is cached; with a times rule and RepeatCount 2 the result is 12000.
            if (widgetDurations.Count > 0)
            {
                long maxDuration = widgetDurations.Max();
                item.CalculatedDuration = maxDuration;

                if (isByTimes)
                {
                    calculatedDuration = maxDuration * repeatCount;
                }
                else
                {
                    calculatedDuration = maxDuration;
                }
            }
            else if (isByTimes)
            {
                // 按次数播放，没有媒体时长为0
                item.CalculatedDuration = 0;
                // A times page without widgets is worth 0 even if a Duration is stored.
                calculatedDuration = 0;
            }
            else if (item.Duration.HasValue && item.Duration.Value > 0)
            {
                // 没有媒体的情况下，使用页面全局时长
                calculatedDuration = item.Duration.Value;
                // A non-times page without widgets uses its positive Duration; if Duration is null
                // or 0 the result is 0 and CalculatedDuration is left unchanged.
                item.CalculatedDuration = item.Duration.Value;
            }

            //打印结果与Duration不一致的记录
            if (item.Duration.HasValue && item.Duration.Value != calculatedDuration)
            {
                // Only logs the mismatch; Duration itself is never changed by this method.
                Brireria.Base.Log.NLogHelper.LogWarn($"播放时长：页面 {item.Page?.Name} 计算时长与当前 Duration 不一致，计算值: {calculatedDuration}ms，当前值: {item.Duration.Value}ms，差值: {Math.Abs(calculatedDuration - item.Duration.Value)}ms");
            }

            return calculatedDuration;
        }

        /// <summary>
        /// 页面展示时长计算的统一核心（不读取也不写入 Duration）
        /// </summary>
        /// <param name="item">页面数据（包含组件媒体列表）</param>
        /// <param name="isJtProgram">是否为JT网关节目</param>
        /// <returns>计算出的页面时长（ms），规则见说明</returns>
        /// <remarks>
        /// 节目播放注意事项说明：
        /// 当节目规则（Rules）为 TIMES 时，节目时长为多个媒体时长中间的最大值
        /// Duration = Max(所有媒体时长)
        /// 
        /// 节目时长与媒体时长之间无必然相互关系，
        /// 媒体时长为单个媒体播放总时间，
        /// 节目时长由规则决定，可以大于或小于媒体时长之和。
        /// 
        /// 不能一味的进行时长进行相加用作节目时长
        /// 
        /// TIMES（按次数播放）或空规则 → 每轮最大侧（MAX）
        /// DURATION（按时长播放）→ 独立计算，不走此逻辑
        /// 
        /// 如果当前页面没有媒体组件，页面时长返回 0（非时长播放场景）。
        /// </remarks>
        private static long CalculatePageDurationCore(SceneData item, bool isJtProgram)
        {
            // Returns one round's page time, which is the widget maximum, without applying the
            // repeat count, and returns 0 whenever it cannot or should not measure.
            if (item == null)
            {
                return 0;
            }

            // JT 网关节目：播放时长由后台/下发参数决定，不根据页面媒体组件重算
            if (isJtProgram)
            {
                // JT pages return 0 before any widget is read, so their widgets are not folded by
                // this path.
                return 0;
            }

            if (item.Page == null)
            {
                return 0;
            }

            // 1) 收集所有“参与计算”的媒体时长
            List<long> widgetDurations = Utils.CollectWidgetDurations(item);

            // 2) 核心规则：播放时长 = 多个媒体时长的最大值（仅当存在媒体时）
            if (widgetDurations.Count > 0)
            {
                // Containers enter as summed blocks, so this is the larger of the longest direct
                // widget and the longest container total.
                return widgetDurations.Max(); // MAX
            }

            return 0;
        }

        /// <summary>
        /// 美化专用页（IsAiBeautifyPictureMode）始终按 ai_beautify_pictures 图片播放。
        /// 组件时长用于<b>编辑器每帧秒数</b>与幻灯片，<b>不得</b>并入节目 CalculatedDuration / 整包 Duration，
        /// 否则存库的 duration 会随图数膨胀（例如前视 4 帧 ≈30s，备份 2 帧 ≈12s）。
        /// </summary>
        /// <returns>是否已走图片模式早返回（true 表示 Calc/Override 不应再用组件 Max）</returns>
        private static bool GuardAiBeautifyPictureModeDuration(SceneData item)
        {
            // Returns true after syncing the cache for picture-mode pages, and every caller then
            // stops without measuring widgets.
            if (!item.IsAiBeautifyPictureMode)
            {
                return false;
            }

            // CalculatedDuration mirrors Duration here and can become null when Duration is null.
            item.CalculatedDuration = item.Duration;
            Brireria.Base.Log.NLogHelper.LogInfo($"播放时长（美化页守卫）：图片模式页 {item.Page?.Name} (UUID: {item.Uuid}) 不按组件重算，CalculatedDuration 同步 Duration: {item.Duration}ms");
            return true;
        }

        /// <summary>
        /// 模式A：仅计算并缓存页面展示时长，不修改主难度字段
        /// </summary>
        /// <param name="item">页面数据</param>
        public static void RecalculatePageDurationCalcOnly(SceneData item, bool isJtProgram = false)
        {
            if (item == null)
            {
                Brireria.Base.Log.NLogHelper.LogDebug("播放时长（模式A）：页面数据为空，无法计算");
                return;
            }

            // Picture-mode pages keep the CalculatedDuration the guard has just copied from
            // Duration.
            if (GuardAiBeautifyPictureModeDuration(item))
            {
                return;
            }

            string pageName = item.Page?.Name ?? "未知页面";
            Guid pageUuid = item.Uuid;
            // These values are read only for logging; the null fallback to TIMES does not change
            // the item.
            string currentRule = item.Rules ?? "TIMES";
            long? oldDuration = item.Duration;
            long? oldCalculatedDuration = item.CalculatedDuration;

            Brireria.Base.Log.NLogHelper.LogInfo($"播放时长（模式A）：开始计算 - 页面: {pageName} (UUID: {pageUuid}), 规则: {currentRule}, 当前Duration: {oldDuration}ms, 当前CalculatedDuration: {oldCalculatedDuration}ms, JT节目: {isJtProgram}");

            // Only CalculatedDuration may change below; Duration is never written in this method.
            long newCalculatedDuration = CalculatePageDurationCore(item, isJtProgram);

            // A positive result always replaces the cached value, even when it is the same as
            // before.
            if (newCalculatedDuration > 0)
            {
                item.CalculatedDuration = newCalculatedDuration;
                Brireria.Base.Log.NLogHelper.LogInfo($"播放时长（模式A）：计算完成 - 页面: {pageName} (UUID: {pageUuid}), CalculatedDuration: {oldCalculatedDuration}ms -> {newCalculatedDuration}ms, Duration保持不变: {oldDuration}ms");
                return;
            }

            // JT：返回0也视为有效结果，不按“媒体为空”清零
            if (isJtProgram)
            {
                // A JT page's cached value is left as it is, because 0 here means "not measured",
                // not "empty".
                Brireria.Base.Log.NLogHelper.LogDebug($"播放时长（模式A）：JT 节目不根据页面组件重算 CalculatedDuration - 页面: {pageName} (UUID: {pageUuid})");
                return;
            }

            // 普通页面：区分「根本无媒体组件」与「有组件但时长全为 0 / 未识别」
            var widgetDurations = CollectWidgetDurations(item);
            // Measuring again tells "no widgets" (cache cleared to 0) apart from "widgets that sum
            // to 0", where the old cache is kept.
            if (widgetDurations.Count == 0)
            {
                item.CalculatedDuration = 0;
                Brireria.Base.Log.NLogHelper.LogInfo($"播放时长（模式A）：无组件，CalculatedDuration 置 0 - 页面: {pageName} (UUID: {pageUuid}), 旧值: {oldCalculatedDuration}ms");
                return;
            }

            // Widgets exist but every duration is 0, so the previous CalculatedDuration stays in
            // place.
            Brireria.Base.Log.NLogHelper.LogDebug($"播放时长（模式A）：计算结果为0或无效 - 页面: {pageName} (UUID: {pageUuid})");
        }

        /// <summary>
        /// 模式B：计算并覆盖页面时长（更新展示时长字段 + 主难度时长字段）
        /// </summary>
        /// <remarks>
        /// 重要规范：
        /// 1. 地面的“时长（Duration）”的主要作用是：用于保存用户在页面选项（特别是DURATION规则下）输入的时长，
        ///    作为节目时长计算的参考依据；整个节目时长的最终落库以各页数据中为基础进行计算（来自CalculatedDuration）。
        /// 
        /// 2. 媒体添加一定要按照「统一组件方法」添加，否则需要手动UpdateItemPageMediaInfo ，属于额外补偿方案。
        /// </remarks>
        /// <param name="item">页面数据</param>
        public static void RecalculatePageDurationAndOverride(SceneData item, bool isJtProgram = false)
        {
            if (item == null)
            {
                Brireria.Base.Log.NLogHelper.LogDebug("播放时长（模式B）：页面数据为空，无法计算");
                return;
            }

            // Picture-mode pages never have Duration overwritten; the guard has only synced
            // CalculatedDuration.
            if (GuardAiBeautifyPictureModeDuration(item))
            {
                return;
            }

            // 对于非时长播放模式（TIMES 规则），不能覆盖用户输入的时长。
            // 仅在布局变化时刷新 CalculatedDuration，用于提示用户，但 Duration 必须保持不变直到用户编辑。
            // 
            // 背景：TIMES 规则下，节目时长 = 多个媒体时长的最大值，与媒体时长无任何相互关系。
            // 如果此处覆盖 Duration，会破坏用户通过「计算总时长」按钮手动输入的时长值。
            // 
            // 例如：用户在节目属性面板设置节目时长为 60 秒，保存布局后系统自动计算出 1 秒，
            // 此时如果覆盖 Duration，用户之前输入的 60 秒就会丢失。
            if (!Utils.IsTimesRule(item.Rules))
            {
                // 仅刷新 CalculatedDuration（模式A），不碰 Duration
                RecalculatePageDurationCalcOnly(item, isJtProgram);
                // DURATION and unknown rules get only the Mode A refresh, so a Duration the user
                // entered survives.
                return;
            }

            string pageName = item.Page?.Name ?? "未知页面";
            Guid pageUuid = item.Uuid;
            string currentRule = item.Rules ?? "TIMES";
            long? oldDuration = item.Duration;
            long? oldCalculatedDuration = item.CalculatedDuration;

            Brireria.Base.Log.NLogHelper.LogInfo($"播放时长（模式B）：开始计算 - 页面: {pageName} (UUID: {pageUuid}), 规则: {currentRule}, 当前Duration: {oldDuration}ms, 当前CalculatedDuration: {oldCalculatedDuration}ms, JT节目: {isJtProgram}");

            // Step 1: 先刷新计算值（模式A的逻辑）
            long newCalculatedDuration = CalculatePageDurationCore(item, isJtProgram);

            // For TIMES pages a positive result may replace Duration, but only when it differs
            // from the cached value.
            if (newCalculatedDuration > 0)
            {
                // 检查计算值是否变化
                bool calculatedDurationChanged = false;
                // A page with no cache yet counts as changed, so the first measurement of a TIMES
                // page always overwrites Duration.
                if (!oldCalculatedDuration.HasValue || oldCalculatedDuration.Value != newCalculatedDuration)
                {
                    calculatedDurationChanged = true;
                    item.CalculatedDuration = newCalculatedDuration;
                    Brireria.Base.Log.NLogHelper.LogInfo($"播放时长（模式B）：计算值已变化 - 页面: {pageName} (UUID: {pageUuid}), CalculatedDuration: {oldCalculatedDuration}ms -> {newCalculatedDuration}ms, 将覆盖Duration");
                }
                else
                {
                    // 计算值未变化时，不覆盖用户输入的 Duration
                    // 原因：布局变化、添加/删除组件、调整组件顺序等操作也会触发时长重算，
                    // 但此时不应该覆盖用户在节目属性面板手动输入的 Duration 值。
                    Brireria.Base.Log.NLogHelper.LogInfo($"播放时长（模式B）：计算值未变化 - 页面: {pageName} (UUID: {pageUuid}), CalculatedDuration保持: {oldCalculatedDuration}ms, 仅布局变化，不覆盖Duration，保持用户输入: {oldDuration}ms");
                    // An unchanged result leaves both fields as they were, which keeps a
                    // hand-entered Duration through edits that do not change the widget maximum.
                    return;
                }

                // 模式B：更新主难度的时长字段（Duration）
                if (calculatedDurationChanged)
                {
                    // Duration takes one round's value, without the repeat count, and then matches
                    // CalculatedDuration.
                    item.Duration = newCalculatedDuration;
                    Brireria.Base.Log.NLogHelper.LogInfo($"播放时长（模式B）：已覆盖Duration - 页面: {pageName} (UUID: {pageUuid}), Duration: {oldDuration}ms -> {newCalculatedDuration}ms, CalculatedDuration: {oldCalculatedDuration}ms -> {newCalculatedDuration}ms");
                }
            }
            else
            {
                // 使用isJtProgram参数判断JT节目，而不是依赖Rules字段
                if (!isJtProgram && CollectWidgetDurations(item).Count == 0)
                {
                    // 无媒体时强制清零并覆盖Duration，避免显示旧时长
                    item.CalculatedDuration = 0;
                    // A non-JT TIMES page whose widget list is empty has both fields zeroed, so no
                    // stale total remains.
                    item.Duration = 0;
                    Brireria.Base.Log.NLogHelper.LogInfo($"播放时长（模式B）：无组件，Duration/CalculatedDuration 置 0 - 页面: {pageName} (UUID: {pageUuid}), 旧Duration: {oldDuration}ms, 旧CalculatedDuration: {oldCalculatedDuration}ms");
                }
                else
                {
                    // JT pages and pages whose widgets all measure 0 keep both fields. The extra
                    // CollectWidgetDurations call here finds repeat counts already folded by the
                    // earlier measurement.
                    Brireria.Base.Log.NLogHelper.LogDebug($"播放时长（模式B）：计算结果为0或无效 - 页面: {pageName} (UUID: {pageUuid}), JT={isJtProgram}, 组件时长条数={CollectWidgetDurations(item).Count}");
                }
            }
        }

        /// <summary>
        /// 更新每个Item的总时长（遗留方法，保留用于兼容性）
        /// </summary>
        /// <remarks>
        /// ⚠️ 已废弃：此方法已被拆分为模式A和模式B，建议使用：
        /// - 模式A（只计算不改用户输入）：<see cref="RecalculatePageDurationCalcOnly"/>
        /// - 模式B（计算 + 覆盖 Duration）：<see cref="RecalculatePageDurationAndOverride"/>
        /// 
        /// 由于调用方式不明确（是否覆盖用户输入），建议明确使用 模式A 或 模式B。
        /// 如果您确实需要此方法，它等同于 模式B（会覆盖 Duration）。
        /// </remarks>
        /// <param name="item">页面数据</param>
        /// <param name="isJtProgram">是否为JT节目</param>
        [Obsolete("建议使用 RecalculatePageDurationCalcOnly（模式A）或 RecalculatePageDurationAndOverride（模式B）替代，以明确是否覆盖用户输入")]
        public static void UpdateTotalDurationBySceneItem(SceneData item, bool isJtProgram = false)
        {
            // 默认行为：等同于模式B（计算 + 覆盖 Duration）
            RecalculatePageDurationAndOverride(item, isJtProgram);
        }
    }
}
