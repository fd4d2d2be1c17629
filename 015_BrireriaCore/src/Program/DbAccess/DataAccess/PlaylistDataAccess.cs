/*
 * Reads and updates Playlist rows through the inherited query and write helpers. One query lists
 * display metadata for a single program type, with the most recent update first. Two count, fetch
 * and update triples drive the backfill of TotalDuration and JTProgramId, where -1 marks a row
 * still pending. A caller counts the pending rows, fetches a batch of Uuid, PlaylistJson and
 * ProgramType, computes the value and writes it back. Each write matches only while the column is
 * still -1, so a second or concurrent pass cannot overwrite a value that is already filled.
 */
using Dapper;
using Brireria.Base.DB.DAL.DapperData;
using Brireria.Base.Log;
using Brireria.Core.Program.Model.Data;
using Brireria.Core.Program.Models.Entity;
using System.Diagnostics;

namespace Brireria.Core.Program.DbAccess.DataAccess;

public class PlaylistDataAccess : DataAccessBase<PlaylistEntity>
{
    /// <summary>读取播放清单展示所需元信息指定类型列表</summary>
    /// <param name="programType">节目类型</param>
    /// <returns>元信息播放清单列表</returns>
    public List<PlayListData> QueryPlayListMetaList(ProgramType programType)
    {
        var sw = Stopwatch.StartNew();
        // The aliases rename result columns to match PlayListData property names, e.g. UpdateTime
        // is read as DesktopUpdatetime and TotalDuration as TotalDurationFromDb.
        var sql = @"
SELECT
    Uuid,
    Name,
    PickPolicy,
    Width,
    Height,
    Thumbpath,
    Desc,
    RisplayScreen,
    Series,
    Equipment,
    ProgramType,
    TotalDuration AS TotalDurationFromDb,
    JTProgramId AS JTProgramIdFromDb,
    UpdateTime AS DesktopUpdatetime,
    CreatedTime AS DesktopCreatetime
FROM Playlist
WHERE ProgramType = @ProgramType
ORDER BY UpdateTime DESC;";

        // The enum is cast to int so it compares against the numeric column value. ToList runs the
        // query before the stopwatch stops, so the timing includes reading the rows.
        var result = QueryBySql<PlayListData>(sql, new { ProgramType = (int)programType }).ToList();
        sw.Stop();

        NLogHelper.LogInfo(LogModuleType.DataProcess,
            $"[PerfTiming][DB] QueryPlayListMetaList end programType={(int)programType} rows={result.Count} elapsedMs={sw.ElapsedMilliseconds}");
        return result;
    }

    public int CountPendingTotalDurationBackfill()
    {
        const string sql = "SELECT COUNT(1) FROM Playlist WHERE TotalDuration = -1;";
        // FirstOrDefault yields 0 if no row comes back.
        return QueryBySql<int>(sql).FirstOrDefault();
    }

    public List<PlaylistDurationBackfillRow> FetchPendingTotalDurationBatch(int limit)
    {
        // There is no ORDER BY, so batch order is up to the database. A row keeps showing up in
        // later batches until its TotalDuration is set to something other than -1.
        const string sql = @"
SELECT Uuid, PlaylistJson, ProgramType
FROM Playlist
WHERE TotalDuration = -1
LIMIT @Limit;";
        return QueryBySql<PlaylistDurationBackfillRow>(sql, new { Limit = limit }).ToList();
    }

    public int UpdateTotalDuration(string uuid, long totalDurationMs)
    {
        const string sql = @"
UPDATE Playlist
SET TotalDuration = @TotalDuration
WHERE Uuid = @Uuid AND TotalDuration = -1;";
        // Returns the affected row count: 0 when the Uuid is unknown or the duration was already
        // filled.
        return ExecuteWriteSql(sql, new { TotalDuration = totalDurationMs, Uuid = uuid });
    }

    public int CountPendingJtProgramIdBackfill()
    {
        const string sql = @"
SELECT COUNT(1)
FROM Playlist
WHERE ProgramType = @ProgramType AND JTProgramId = -1;";
        // Only rows of type LIST count toward the JTProgramId backfill; other types are never
        // selected for it.
        return QueryBySql<int>(sql, new { ProgramType = (int)ProgramType.LIST }).FirstOrDefault();
    }

    public List<PlaylistDurationBackfillRow> FetchPendingJtProgramIdBatch(int limit)
    {
        const string sql = @"
SELECT Uuid, PlaylistJson, ProgramType
FROM Playlist
WHERE ProgramType = @ProgramType AND JTProgramId = -1
LIMIT @Limit;";
        return QueryBySql<PlaylistDurationBackfillRow>(sql, new { ProgramType = (int)ProgramType.LIST, Limit = limit }).ToList();
    }

    public int UpdateJtProgramId(string uuid, int jtProgramId)
    {
        const string sql = @"
UPDATE Playlist
SET JTProgramId = @JTProgramId
WHERE Uuid = @Uuid AND JTProgramId = -1;";
        // Returns 0 when the Uuid is unknown or JTProgramId is no longer -1.
        return ExecuteWriteSql(sql, new { JTProgramId = jtProgramId, Uuid = uuid });
    }
}

/// <summary>
/// Row shape shared by both backfill fetches; PlaylistJson may be null, so the caller must handle a
/// missing body.
/// </summary>
public sealed class PlaylistDurationBackfillRow
{
    public string Uuid { get; set; } = string.Empty;
    public string? PlaylistJson { get; set; }
    public ProgramType ProgramType { get; set; }
}
