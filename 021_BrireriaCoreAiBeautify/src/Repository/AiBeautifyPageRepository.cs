/*
 * Reads and writes AiBeautifyPage rows through the Dapper base class, addressing single rows by
 * the key from AiBeautifyPageKey.Make and groups of rows by playlist. Most lookups default to the
 * beautify kind. The status-changing methods use conditional UPDATE statements, so a row changes
 * only while its current values still match. Upsert fills the key, then either updates an existing
 * row or inserts a new one; if the insert returns null it reads the row once more and updates it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brireria.Core.AiBeautify.Model;
using Brireria.Base.DB.DAL.DapperData;

namespace Brireria.Core.AiBeautify.Repository;

/// <summary>
/// <c>AiBeautifyPage</c> 表的 Dapper 数据访问。
/// </summary>
public class AiBeautifyPageRepository : DataAccessBase<AiBeautifyPageEntity>
{
    /// <summary>依赖注入用构造函数。</summary>
    public AiBeautifyPageRepository()
    {
    }

    /// <summary>指定数据库文件路径（测试或工具用）。</summary>
    public AiBeautifyPageRepository(string dbPath)
        : base(dbPath)
    {
    }

    /// <summary>按页与类型取一行。</summary>
    public AiBeautifyPageEntity? Get(
        string playListUuid,
        string pageUuid,
        AiPageFeatureKind kind = AiPageFeatureKind.Beautify)
    {
        // Make throws ArgumentException for a blank playlist or page UUID, so this lookup throws
        // for such input rather than returning null.
        return SelectByPrimaryKey(AiBeautifyPageKey.Make(playListUuid, pageUuid, kind));
    }

    /// <summary>新增或覆盖同一页行（保留原行的创建时间与状态）。</summary>
    public bool Upsert(AiBeautifyPageEntity entity)
    {
        ArgumentNullException.ThrowIfNull(entity);
        // The key must be filled before the lookup, because the caller's entity may carry an empty
        // or outdated one.
        entity.PrepareForPersist();

        var existing = SelectByPrimaryKey(entity.PlayListUuid_PageUuid);
        if (existing != null)
        {
            // CreatedTime and State are taken from the stored row, so an update never resets them
            // from the caller's copy.
            entity.CreatedTime = existing.CreatedTime;
            entity.State = existing.State;
            return Update(entity);
        }

        var inserted = Insert(entity);
        if (inserted != null)
        {
            return true;
        }

        // 并发插入时回退为更新。
        existing = SelectByPrimaryKey(entity.PlayListUuid_PageUuid);
        // If no row exists after a failed insert, the insert failed for some other reason, and
        // false is returned.
        if (existing == null)
        {
            return false;
        }

        entity.CreatedTime = existing.CreatedTime;
        entity.State = existing.State;
        return Update(entity);
    }

    /// <summary>删除指定页与类型行。</summary>
    public bool Delete(
        string playListUuid,
        string pageUuid,
        AiPageFeatureKind kind = AiPageFeatureKind.Beautify)
    {
        var key = AiBeautifyPageKey.Make(playListUuid, pageUuid, kind);
        // Calls the base class's expression-based Delete with the full key, so rows of other kinds
        // for the same page remain.
        return Delete(x => x.PlayListUuid_PageUuid == key);
    }

    /// <summary>列出某节目下行（<paramref name="kind"/> 为空则全部类型）。</summary>
    public IEnumerable<AiBeautifyPageEntity> ListByPlayList(
        string playListUuid,
        AiPageFeatureKind? kind = null)
    {
        if (string.IsNullOrWhiteSpace(playListUuid))
        {
            throw new ArgumentException("节目 UUID 不能为空。", nameof(playListUuid));
        }

        // A null kind returns rows of every kind for the playlist.
        if (kind == null)
        {
            return Select(x => x.PlayListUuid == playListUuid);
        }

        // The nullable value is unwrapped into a local, and the query then matches only that kind.
        var k = kind.Value;
        return Select(x => x.PlayListUuid == playListUuid && x.Kind == k);
    }

    /// <summary>
    /// 启动自愈：列出库中仍为 <see cref="BeautifyStatus.Running"/> / <see cref="BeautifyStatus.Downloading"/>
    /// 的美化行（上次进程异常退出遗留）。
    /// </summary>
    /// <returns>需要按 result 补终态或直接置 Failed 的行。</returns>
    public IReadOnlyList<AiBeautifyPageEntity> ListPersistedRunningBeautify()
    {
        // Only rows whose State is 1 are included, and ToList runs the query once and returns a
        // snapshot.
        return Select(x =>
                x.Kind == AiPageFeatureKind.Beautify &&
                (x.BeautifyStatus == BeautifyStatus.Running ||
                 x.BeautifyStatus == BeautifyStatus.Downloading) &&
                x.State == 1)
            .ToList();
    }

    /// <summary>删除某节目下全部 AI 美化行。</summary>
    public bool DeleteByPlayList(string playListUuid)
    {
        if (string.IsNullOrWhiteSpace(playListUuid))
        {
            throw new ArgumentException("节目 UUID 不能为空。", nameof(playListUuid));
        }

        return Delete(x => x.PlayListUuid == playListUuid);
    }

    /// <summary>
    /// 结果已合并并展示后，将未读 AI 通知标为已读（用户已看到结果）。
    /// </summary>
    /// <param name="playListUuid">节目 UUID。</param>
    /// <param name="pageUuid">页 UUID。</param>
    /// <param name="kind">AI 页类型。</param>
    /// <returns>受影响行数。</returns>
    public int MarkAiNotifyRead(
        string playListUuid,
        string pageUuid,
        AiPageFeatureKind kind = AiPageFeatureKind.Beautify)
    {
        // Blank UUIDs return 0 without touching the database, whereas Get and Delete throw through
        // Make for the same input.
        if (string.IsNullOrWhiteSpace(playListUuid) || string.IsNullOrWhiteSpace(pageUuid))
        {
            return 0;
        }

        // Only the two unread states change, so a row that is None or already Read affects 0 rows.
        const string cmd = @"
UPDATE AiBeautifyPage
SET AiNotifyState = @Read, UpdateTime = @UpdateTime
WHERE PlayListUuid_PageUuid = @RowKey
  AND AiNotifyState IN (@SucceededUnread, @FailedUnread);";

        return ExecuteWriteSql(cmd, new
        {
            Read = (int)AiNotifyState.Read,
            UpdateTime = DateTime.Now,
            RowKey = AiBeautifyPageKey.Make(playListUuid, pageUuid, kind),
            SucceededUnread = (int)AiNotifyState.SucceededUnread,
            FailedUnread = (int)AiNotifyState.FailedUnread
        });
    }

    /// <summary>
    /// 原子把"我方已取消"的页从 Running/Downloading 拉回 Ready：仅当 <c>TaskId</c> 与传入相同时生效
    /// （避免覆盖用户已开始的下一次重试）。
    /// </summary>
    /// <returns>受影响行数；主键规则沿用 <see cref="AiBeautifyPageKey"/>。</returns>
    public int RestoreCancelledToReady(
        string playListUuid,
        string pageUuid,
        string taskId,
        int canRevertToOriginal)
    {
        if (string.IsNullOrWhiteSpace(playListUuid) || string.IsNullOrWhiteSpace(pageUuid))
        {
            return 0;
        }

        // Every condition must hold: the key, the same TaskId, a status still Running or
        // Downloading, and the beautify kind. A row in any other status, or one carrying a
        // different TaskId, is left alone and 0 is returned. A null taskId binds as NULL, and
        // TaskId = NULL matches no row in SQL. The key is built with the two-argument Make, which
        // matches the Kind condition.
        const string cmd = @"
UPDATE AiBeautifyPage
SET BeautifyStatus = @Ready,
    TaskId = NULL,
    CanRevertToOriginal = @CanRevert,
    UpdateTime = @UpdateTime
WHERE PlayListUuid_PageUuid = @RowKey
  AND TaskId = @TaskId
  AND BeautifyStatus IN (@Running, @Downloading)
  AND Kind = @Kind;";

        return ExecuteWriteSql(cmd, new
        {
            Ready = (int)BeautifyStatus.Ready,
            CanRevert = canRevertToOriginal,
            UpdateTime = DateTime.Now,
            RowKey = AiBeautifyPageKey.Make(playListUuid, pageUuid),
            TaskId = taskId,
            Running = (int)BeautifyStatus.Running,
            Downloading = (int)BeautifyStatus.Downloading,
            Kind = (int)AiPageFeatureKind.Beautify
        });
    }

    /// <summary>
    /// 把某节目下所有页标记为"已恢复原页"（<c>CanRevertToOriginal=0</c>）。
    /// </summary>
    /// <returns>受影响行数。</returns>
    public int MarkAllByPlayList(string playListUuid)
    {
        if (string.IsNullOrWhiteSpace(playListUuid))
        {
            throw new ArgumentException("节目 UUID 不能为空。", nameof(playListUuid));
        }

        // Every beautify row of the playlist is changed, whatever its status; rows of other kinds
        // keep their flag.
        const string cmd = @"
UPDATE AiBeautifyPage
SET CanRevertToOriginal = @CanRevert, UpdateTime = @UpdateTime
WHERE PlayListUuid = @PlayListUuid AND Kind = @Kind;";

        return ExecuteWriteSql(cmd, new
        {
            CanRevert = 0,
            UpdateTime = DateTime.Now,
            PlayListUuid = playListUuid,
            Kind = (int)AiPageFeatureKind.Beautify
        });
    }

    /// <summary>
    /// 统计数据库中 AI 页面行引用该完整 MD5 的数量（仅 <c>State</c> = 1）。
    /// </summary>
    public int CountByPageImageMd5(string md5LowerHex)
    {
        if (string.IsNullOrWhiteSpace(md5LowerHex))
        {
            return 0;
        }

        // The MD5 is trimmed and lowercased to match the stored 32-character lowercase form, and
        // rows whose State is not 1 are not counted. FirstOrDefault yields 0 if the query returns
        // no value.
        return QueryBySql<int>(@"
SELECT COUNT(1) FROM AiBeautifyPage
WHERE PageImageMd5 = @Md5 AND State = @State;", new
        {
            Md5 = md5LowerHex.Trim().ToLowerInvariant(),
            State = 1
        }).FirstOrDefault();
    }
}
