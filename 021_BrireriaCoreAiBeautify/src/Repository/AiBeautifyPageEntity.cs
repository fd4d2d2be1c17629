/*
 * Defines the stored row for one AI page per playlist, page and kind, together with the key format
 * that row uses. AiBeautifyPageKey.Make joins the playlist UUID, the page UUID and the kind's
 * integer value with underscores. PrepareForPersist copies that result into the key property,
 * which has a private setter, so it must run before the row is written.
 */
using System;
using System.ComponentModel.DataAnnotations;
using Brireria.Core.AiBeautify.Model;
using Brireria.Base.DB.DAL.DapperData;
using DB.DAL.DBModels;

namespace Brireria.Core.AiBeautify.Repository;

/// <summary>
/// AI 美化每页一行（主键：<c>{PlayListUuid}_{PageUuid}_{Kind}</c>）。
/// </summary>
[Serializable]
public class AiBeautifyPageEntity : DBBaseEntity
{
    /// <summary>复合主键。</summary>
    [Key]
    public string PlayListUuid_PageUuid { get; private set; } = string.Empty;

    /// <summary>节目 UUID。</summary>
    public string PlayListUuid { get; set; } = string.Empty;

    /// <summary>页 UUID（<c>PageInfo.Uuid</c>）。</summary>
    public string PageUuid { get; set; } = string.Empty;

    /// <summary>AI 页类型：0 美化，1 intelligentCreation 商品包。</summary>
    public AiPageFeatureKind Kind { get; set; } = AiPageFeatureKind.Beautify;

    /// <summary>当前关联任务 ID。</summary>
    public string? TaskId { get; set; }

    /// <summary>美化状态。</summary>
    public BeautifyStatus BeautifyStatus { get; set; }

    /// <summary>0/1 是否可恢复原页（写库更直观）。</summary>
    public int CanRevertToOriginal { get; set; }

    /// <summary>原截图 PNG 完整 MD5（32 位小写 hex）。</summary>
    public string? PageImageMd5 { get; set; }

    /// <summary>AI 消息铃铛状态：0 无 AI 消息，1 AI 成功未读，2 AI 失败未读，3 已读。</summary>
    public AiNotifyState AiNotifyState { get; set; } = AiNotifyState.None;

    /// <summary>写入前填充复合主键。</summary>
    public void PrepareForPersist()
    {
        // The key is recomputed from the current fields on every call, so changing PlayListUuid,
        // PageUuid or Kind after an earlier call needs another call here.
        PlayListUuid_PageUuid = AiBeautifyPageKey.Make(PlayListUuid, PageUuid, Kind);
    }
}

/// <summary>
/// 仓储与命令层共用的 <c>AiBeautifyPage.PlayListUuid_PageUuid</c> 拼接约定。
/// </summary>
public static class AiBeautifyPageKey
{
    /// <summary>段间分隔符。</summary>
    public const char Separator = '_';

    /// <summary>拼接复合主键。</summary>
    public static string Make(string playListUuid, string pageUuid, AiPageFeatureKind kind)
    {
        // Blank parts are rejected, so a key never has an empty segment that would leave a leading
        // or doubled separator.
        if (string.IsNullOrWhiteSpace(playListUuid))
        {
            throw new ArgumentException("节目 UUID 不能为空。", nameof(playListUuid));
        }

        if (string.IsNullOrWhiteSpace(pageUuid))
        {
            throw new ArgumentException("页 UUID 不能为空。", nameof(pageUuid));
        }

        // For example, playlist "p1", page "g7" and a kind whose integer value is 1 give
        // "p1_g7_1".
        return playListUuid + Separator + pageUuid + Separator + ((int)kind).ToString();
    }

    /// <summary>拼接美化页复合主键。</summary>
    public static string Make(string playListUuid, string pageUuid)
    {
        // The two-argument form always targets the beautify kind.
        return Make(playListUuid, pageUuid, AiPageFeatureKind.Beautify);
    }
}
