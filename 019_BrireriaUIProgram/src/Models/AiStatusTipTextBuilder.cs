/*
 * Builds the AI status text that the tooltip and the context menu share, from an
 * AiProgramStatusDto. BuildLines emits one line for each non-empty group, beautify first and then
 * resize. BuildGroupLine renders each group as a localized title followed by bracketed state
 * sections. JoinNames maps each page Uuid to a display name through the injected resolver.
 * Localized text comes from ResourceDictionaryManager when no resource resolver is passed.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Brireria.Base.Utils.Helper;
using Brireria.Bll.Interface.AiBeautify;

namespace Brireria.UI.Program.Models;

/// <summary>
/// AI 状态在 ToolTip / 右键菜单处共用的文本构造。
/// 接收强类型 <see cref="AiProgramStatusDto"/>（美化-组/换图-组 子集合字段直接访问）。
/// <para>
/// 本 helper 收 DTO 属性 + 注入函数：
/// <list type="bullet">
///   <item><description><paramref name="resolvePageName"/> 解析业务字段 Uuid → 页面名</description></item>
///   <item><description><paramref name="resolveResource"/> 解析本地化 key → 显示文案，未传时使用 ResourceDictionaryManager</description></item>
/// </list>
/// </para>
/// </summary>
public static class AiStatusTipTextBuilder
{
    /// <summary>
    /// 拼装 Tooltip 文本。美化-组/换图-组都为空时返回 null。
    /// 两组有数据时用换行分开。
    /// </summary>
    public static string? BuildLines(
        AiProgramStatusDto? dto,
        Func<string, string> resolvePageName,
        Func<string, string?>? resolveResource = null)
    {
        // A null DTO gives the same result as two empty groups: no text at all.
        if (dto == null) return null;

        // 不传 resolver 时兜底用 ResourceDictionaryManager.GetResource
        Func<string, string> resources = resolveResource ?? (key => Brireria.Base.Utils.Helper.ResourceDictionaryManager.GetResource(key));

        var lines = new List<string>(2);
        if (dto.Beautify is { IsEmpty: false } beautify)
            lines.Add(BuildGroupLine(resources("PlayList_AiStatus_BeautifyTitle"), beautify, resolvePageName, resources));
        if (dto.Resize is { IsEmpty: false } resize)
            lines.Add(BuildGroupLine(resources("Cloud_points_op_ai_resize"), resize, resolvePageName, resources));

        // If only resize has data, the result is a single line with no newline; if both have data,
        // the result is the beautify line, "\n", then the resize line.
        return lines.Count == 0 ? null : string.Join("\n", lines);
    }

    private static string BuildGroupLine(
        string title,
        AiStatusGroupDetail detail,
        Func<string, string> resolvePageName,
        Func<string, string> resolveResource)
    {
        // 状态 → 本地化标题，按展示顺序遍历，跳过空集合
        var buckets = new (string Title, IReadOnlyList<string> Uuids)[]
        {
            (resolveResource("PlayList_AiStatus_Succeeded"), detail.SucceededPageUuids),
            (resolveResource("TaskCenter_Running"), detail.RunningPageUuids),
            (resolveResource("PlayList_AiStatus_Failed"), detail.FailedPageUuids),
        };

        // If succeeded holds [a] and failed holds [b, c], the output is Title(Succeeded：A；
        // Failed：B, C), with running skipped. If all three buckets are empty, only the title with
        // empty parentheses remains.
        var sb = new StringBuilder(title);
        sb.Append('(');
        // first suppresses the separator before the first non-empty bucket, so no leading "； "
        // appears.
        bool first = true;
        foreach (var (stateTitle, uuids) in buckets)
        {
            if (uuids.Count == 0) continue;
            if (!first) sb.Append("； ");
            sb.Append(stateTitle).Append('：').Append(JoinNames(uuids, resolvePageName));
            first = false;
        }
        sb.Append(')');
        return sb.ToString();
    }

    private static string JoinNames(IReadOnlyList<string> uuids, Func<string, string> resolvePageName)
    {
        // Names keep the Uuid order, and duplicates are not removed.
        var names = new string[uuids.Count];
        for (int i = 0; i < uuids.Count; i++)
            names[i] = resolvePageName(uuids[i]);
        return string.Join(", ", names);
    }
}
