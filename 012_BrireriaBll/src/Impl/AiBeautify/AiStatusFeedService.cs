/*
 * Builds a per-playlist AI status summary from the repository's page rows: each row is sorted into
 * running, succeeded or failed page lists for the enhancement or replacement feature, and the
 * first non-empty list in a fixed priority sets one dot kind. Marking a page viewed writes its
 * notify state through the repository, and both that and row-change notifications publish the
 * StatusChangedTopic with the playlist uuid. Subscribers then call GetProgramStatusAsync to pull
 * the new summary. Aggregation runs synchronously, and its result is wrapped in a completed task.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Threading;
using Base.MessageCenter;
using Brireria.Base.Log;
using Brireria.Bll.Interface.AiBeautify;
using Brireria.Core.AiBeautify.Model;
using Brireria.Core.AiBeautify.Repository;

namespace Brireria.Bll.Impl.AiBeautify;

/// <summary>
/// 节目级 AI 状态聚合服务实现。
/// </summary>
public sealed class AiStatusFeedService : IAiStatusFeedService
{
    /// <summary>广播 topic（arg = playListUuid string）。</summary>
    public const string StatusChangedTopic = "AiProgramStatusChanged";

    private readonly AiBeautifyPageRepository _repo;
    private readonly MessageCenter _messageCenter;

    /// <summary>
    /// The public constructor uses the shared MessageCenter.Instance; the internal one lets another
    /// message center be supplied.
    /// </summary>
    public AiStatusFeedService(AiBeautifyPageRepository repo)
        : this(repo, MessageCenter.Instance)
    {
    }

    internal AiStatusFeedService(AiBeautifyPageRepository repo, MessageCenter messageCenter)
    {
        ArgumentNullException.ThrowIfNull(repo);
        ArgumentNullException.ThrowIfNull(messageCenter);

        _repo = repo;
        _messageCenter = messageCenter;
    }

    // ========================================================================
    // IAiStatusFeedService 实现
    // ========================================================================

    public Task<AiProgramStatusDto?> GetProgramStatusAsync(string playListUuid)
    {
        if (string.IsNullOrWhiteSpace(playListUuid))
        {
            // A blank uuid returns null without querying the repository.
            return Task.FromResult<AiProgramStatusDto?>(null);
        }

        try
        {
            // Aggregate runs on the caller's thread before any Task exists, so the returned task
            // is already completed.
            var dto = Aggregate(playListUuid);
            return Task.FromResult<AiProgramStatusDto?>(dto);
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.Data.DataException or ArgumentException or InvalidCastException)
        {
            NLogHelper.LogWarn(
                LogModuleType.Misc,
                $"【AiStatus】GetProgramStatus failed pl={playListUuid}: {ex.Message}");
            // Only the four filtered exception types become null; any other exception escapes as a
            // synchronous throw from this call, not as a faulted task.
            return Task.FromResult<AiProgramStatusDto?>(null);
        }
    }

    public void MarkAiPageViewed(string playListUuid, string pageUuid, AiPageFeatureKind kind = AiPageFeatureKind.Beautify)
    {
        if (string.IsNullOrWhiteSpace(playListUuid) || string.IsNullOrWhiteSpace(pageUuid))
        {
            // With either uuid blank, nothing is written and nothing is broadcast.
            return;
        }

        try
        {
            var affected = _repo.MarkAiNotifyRead(playListUuid, pageUuid, kind);
            // Broadcasting only when rows were changed means viewing a page that is already read
            // publishes nothing.
            if (affected > 0)
            {
                NLogHelper.LogInfo(
                    LogModuleType.Misc,
                    $"【AiStatus】PageViewed pl={playListUuid} page={pageUuid} kind={kind} → Read rows={affected}");

                // 写完 → 广播通知订阅方重新拉取聚合
                Broadcast(playListUuid);
            }
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.Data.DataException)
        {
            NLogHelper.LogError(
                LogModuleType.Misc,
                $"【AiStatus】MarkAiPageViewed failed pl={playListUuid} page={pageUuid}",
                ex);
        }
    }

    /// <summary>
    /// No repository write happens here; pageUuid appears only in the error log.
    /// </summary>
    public void OnBeautifyRowChanged(string playListUuid, string pageUuid)
    {
        if (string.IsNullOrWhiteSpace(playListUuid))
        {
            return;
        }

        try
        {
            // 订阅方收到 arg=playListUuid 后自行 GetProgramStatusAsync 拉最新聚合。
            Broadcast(playListUuid);
        }
        catch (ArgumentException ex)
        {
            // 广播异常只记录，不向调用方抛出。
            NLogHelper.LogError(
                LogModuleType.Misc,
                $"【AiStatus】OnBeautifyRowChanged failed pl={playListUuid} page={pageUuid}",
                ex);
        }
    }

    // ========================================================================
    // 内部：Aggregate + Broadcast
    // ========================================================================

    /// <summary>聚合一个节目下所有 AI 页状态到 DTO + 各组 UUID。</summary>
    private AiProgramStatusDto Aggregate(string playListUuid)
    {
        // Rows are materialized once, and every list below is filled in that single pass.
        var rows = _repo.ListByPlayList(playListUuid).ToList();

        var beautifyRunning = new List<string>();
        var beautifySucceeded = new List<string>();
        var beautifyFailed = new List<string>();
        var resizeRunning = new List<string>();
        var resizeSucceeded = new List<string>();
        var resizeFailed = new List<string>();

        foreach (var row in rows)
        {
            // Any kind other than Beautify falls into the replacement branch.
            if (row.Kind == AiPageFeatureKind.Beautify)
            {
                // 画面优化页面
                switch (row.BeautifyStatus)
                {
                    case BeautifyStatus.NotStarted:
                    case BeautifyStatus.Running:
                        // 未开始 / 运行中 均计为运行中
                        beautifyRunning.Add(row.PageUuid);
                        break;
                    case BeautifyStatus.CreditRefused:
                        // 未读时计入完成组
                        if (row.AiNotifyState == AiNotifyState.Unread)
                        {
                            beautifySucceeded.Add(row.PageUuid);
                        }
                        break;
                    case BeautifyStatus.Success:
                    case BeautifyStatus.Failed:
                    case BeautifyStatus.BiggerThanOriginal:
                        // Unread rows land in the group their notify state names (the executor
                        // writes SucceededUnread or FailedUnread); read rows join no group.
                        if (row.AiNotifyState == AiNotifyState.SucceededUnread)
                        {
                            beautifySucceeded.Add(row.PageUuid);
                        }
                        else if (row.AiNotifyState == AiNotifyState.FailedUnread)
                        {
                            beautifyFailed.Add(row.PageUuid);
                        }
                        break;
                    // 其他状态：不入任何组
                }
            }
            else
            {
                // 换 AI 图页面
                switch (row.BeautifyStatus)
                {
                    // In this branch a Running status, and NotStarted without a task id, add the
                    // page to no list.
                    case BeautifyStatus.NotStarted:
                        // TaskId 非空才计为运行中
                        if (!string.IsNullOrWhiteSpace(row.TaskId))
                        {
                            resizeRunning.Add(row.PageUuid);
                        }
                        break;
                    case BeautifyStatus.Success:
                    case BeautifyStatus.Failed:
                    case BeautifyStatus.BiggerThanOriginal:
                    case BeautifyStatus.CreditRefused:
                        // Here Unread places the page in the succeeded list and Read in the failed
                        // list, so a Failed row whose notify state is Read lands in resizeFailed;
                        // other notify states add nothing.
                        if (row.AiNotifyState == AiNotifyState.Unread)
                        {
                            resizeSucceeded.Add(row.PageUuid);
                        }
                        else if (row.AiNotifyState == AiNotifyState.Read)
                        {
                            resizeFailed.Add(row.PageUuid);
                        }
                        break;
                }
            }
        }

        // 按优先级合成单一 DotKind：运行中（优化 > 换图）→ 失败组（优化 > 换图）
        // → 成功组（优化 > 换图）→ None
        var dotKind = AiProgramDotKind.None;
        // The first non-empty group wins. For example, one failed enhancement page plus one
        // replacement page with a task id yields ResizeRunning, because the running groups outrank
        // the rest.
        if (beautifyRunning.Count > 0)
        {
            dotKind = AiProgramDotKind.BeautifyRunning;
        }
        else if (resizeRunning.Count > 0)
        {
            dotKind = AiProgramDotKind.ResizeRunning;
        }
        else if (beautifyFailed.Count > 0)
        {
            dotKind = AiProgramDotKind.BeautifyFailed;
        }
        else if (resizeFailed.Count > 0)
        {
            dotKind = AiProgramDotKind.ResizeFailed;
        }
        else if (beautifySucceeded.Count > 0)
        {
            dotKind = AiProgramDotKind.BeautifySucceeded;
        }
        else if (resizeSucceeded.Count > 0)
        {
            dotKind = AiProgramDotKind.ResizeSucceeded;
        }

        // This starts with only DotKind set, so Beautify and Resize keep their defaults unless a
        // group below has pages.
        var dto = new AiProgramStatusDto
        {
            DotKind = dotKind,
        };

        // Beautify 子节点（画面优化）
        if (beautifyRunning.Count > 0 || beautifySucceeded.Count > 0 || beautifyFailed.Count > 0)
        {
            // Resize is copied from dto, which still holds its default at this point.
            dto = new AiProgramStatusDto
            {
                DotKind = dotKind,
                Beautify = ToDetail(beautifyRunning, beautifySucceeded, beautifyFailed),
                Resize = dto.Resize,
            };
        }

        // Resize子节点（换AI图）
        if (resizeRunning.Count > 0 || resizeSucceeded.Count > 0 || resizeFailed.Count > 0)
        {
            // DotKind and Beautify are carried forward, so a playlist with only replacement rows
            // gets a Resize detail while Beautify keeps its default.
            dto = new AiProgramStatusDto
            {
                DotKind = dto.DotKind,
                Beautify = dto.Beautify,
                Resize = ToDetail(resizeRunning, resizeSucceeded, resizeFailed),
            };
        }

        NLogHelper.LogDebug(
            LogModuleType.Misc,
            $"【AiStatus】Aggregate pl={playListUuid} dot={dotKind} " +
            $"beautify(R={beautifyRunning.Count},S={beautifySucceeded.Count},F={beautifyFailed.Count}) " +
            $"resize(R={resizeRunning.Count},S={resizeSucceeded.Count},F={resizeFailed.Count})");

        return dto;
    }

    /// <summary>
    /// The detail holds references to the caller's lists, not copies, and this method never returns
    /// null.
    /// </summary>
    private static AiStatusGroupDetail? ToDetail(
        List<string> running, List<string> succeeded, List<string> failed)
    {
        return new AiStatusGroupDetail
        {
            RunningPageUuids = running,
            SucceededPageUuids = succeeded,
            FailedPageUuids = failed,
        };
    }

    /// <summary>广播 AiProgramStatusChanged topic（arg = playListUuid）。</summary>
    private void Broadcast(string playListUuid)
    {
        // The topic argument is the playlist uuid alone; the WPF DataBind priority is handed to
        // MessageCenter along with it.
        _messageCenter.Publish(
            sender: this,
            e: new MessageEventArgs(StatusChangedTopic, arg: playListUuid),
            dispatcherPriority: DispatcherPriority.DataBind);
    }
}
