/*
 * Fills in the JTProgramId column for stored play lists the data access reports as pending. It
 * reads each row's play-list JSON in batches and writes the id back one row at a time. A caller
 * can check ShouldStartBackfillWithoutDbCount, which reads only a done flag from a preference
 * file, or NeedBackfill, which counts pending rows in the database, and then call Run. Run sets
 * that flag only when no pending rows remain, so later starts can skip the count.
 */
using Brireria.Base.Log;
using Brireria.Base.Utils.Helper;
using Brireria.Core.Program.DbAccess.DataAccess;
using Brireria.Core.Program.Models;
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace BLL.Program;

/// <summary>
/// pxType=0 播放列表 JTProgramId 非调度兜底回填（设计 §2.4）
/// </summary>
public sealed class PlaylistJtProgramIdBackfillService
{
    private static PlaylistJtProgramIdBackfillService? _instance;

    public static PlaylistJtProgramIdBackfillService Instance
    {
        get { return _instance ?? (_instance = new PlaylistJtProgramIdBackfillService()); }
    }

    /// <summary>
    /// Rows fetched per query, plus the rows already skipped in the run. Each query re-reads the pending rows from the start, so a row leaves
    /// the queue only once it has been updated.
    /// </summary>
    public const int BatchSize = 50;

    /// <summary>
    /// Held for the service's lifetime; every query and update in Run goes through it.
    /// </summary>
    private readonly PlaylistDataAccess _dataAccess = new();

    private PlaylistJtProgramIdBackfillService()
    {
    }

    public bool NeedBackfill()
    {
        // Runs a database count on each call. Run uses the same count at its end to decide whether
        // to set the done flag.
        return _dataAccess.CountPendingJtProgramIdBackfill() > 0;
    }

    /// <summary>
    /// 完成标记未设置时无需 SQLite COUNT，直接触发回填批次
    /// </summary>
    public bool ShouldStartBackfillWithoutDbCount()
    {
        SharePreference sharePreference = SharePreference.GetInstance("EvtavoSharePreference.json");
        string lastVersion;
        // Only whether the key exists decides the result, not its stored value. True means the
        // flag has never been written.
        return !sharePreference.TryGetValue("PlaylistJtProgramIdBackfillDone", out lastVersion);
    }

    /// <summary>
    /// 同步分批执行至完成；设计 §2.4.4
    /// </summary>
    public bool Run()
    {
        Stopwatch totalStopwatch = Stopwatch.StartNew();
        int totalBatches = 0;
        int totalUpdated = 0;
        int totalSkipped = 0;
        // Uuids whose JSON failed to parse in this run. These rows stay pending in the database,
        // so each fetch asks for that many extra rows in order to still reach up to BatchSize new
        // ones. For example, after 3 skips the limit is 53.
        HashSet<string> skippedUuids = new HashSet<string>();
        try
        {
            while (true)
            {
                List<PlaylistDurationBackfillRow> batch = _dataAccess.FetchPendingJtProgramIdBatch(BatchSize + skippedUuids.Count);
                if (batch.Count == 0)
                    break;

                totalBatches++;
                Stopwatch batchStopwatch = Stopwatch.StartNew();
                int batchUpdated = 0;
                int batchSkipped = 0;
                int batchKnown = 0;

                foreach (PlaylistDurationBackfillRow row in batch)
                {
                    // Rows already skipped earlier in this run count as known and are not parsed
                    // again.
                    if (skippedUuids.Contains(Convert.ToString(row.Uuid)))
                    {
                        batchKnown++;
                        continue;
                    }

                    // Only a JSON parse failure skips a row. Empty JSON or a missing id still
                    // updates the row with 1.
                    if (!TryExtractJtProgramId(row.PlaylistJson, out int jtProgramId))
                    {
                        skippedUuids.Add(Convert.ToString(row.Uuid));
                        batchSkipped++;
                        totalSkipped++;
                        NLogHelper.LogWarn(LogModuleType.DataBase, $"Playlist JTProgramId backfill: skip uuid={row.Uuid}, keep JTProgramId=-1");
                        continue;
                    }

                    // Zero affected rows counts as neither updated nor skipped, which feeds the
                    // stall check below.
                    int affected = _dataAccess.UpdateJtProgramId(row.Uuid, jtProgramId);
                    if (affected > 0)
                    {
                        batchUpdated++;
                        totalUpdated++;
                    }
                }

                NLogHelper.LogInfo(LogModuleType.PerfTiming,
                    $"[PerfTiming][JtProgramIdBackfill] batch={totalBatches} rows={batch.Count} updated={batchUpdated} skipped={batchSkipped} elapsedMs={batchStopwatch.ElapsedMilliseconds} totalUpdated={totalUpdated}");

                // Once only rows already skipped in this run remain, the loop ends.
                if (batchKnown == batch.Count)
                    break;

                // If a batch neither updates nor newly skips anything, the same rows would be
                // fetched again forever.
                if (batchUpdated == 0 && batchSkipped == 0) // 防止死循环
                {
                    NLogHelper.LogError(LogModuleType.DataBase,
                        $"Playlist JTProgramId backfill stalled: batch={totalBatches} had {batch.Count} pending rows but none updated");
                    return false;
                }
            }

            // Rows skipped for bad JSON still count as pending, so any skip makes Run return false
            // and leaves the done flag unset. The next run fetches those rows again.
            if (_dataAccess.CountPendingJtProgramIdBackfill() > 0)
            {
                NLogHelper.LogWarn(LogModuleType.DataBase,
                    $"Playlist JTProgramId backfill incomplete: pending rows remain, updated={totalUpdated} skipped={totalSkipped}");
                return false;
            }

            // Writing the flag makes ShouldStartBackfillWithoutDbCount return false on later
            // starts.
            SharePreference.GetInstance("EvtavoSharePreference.json").SetValue("PlaylistJtProgramIdBackfillDone", "1");
            NLogHelper.LogInfo(LogModuleType.PerfTiming,
                $"[PerfTiming][JtProgramIdBackfill] complete elapsedMs={totalStopwatch.ElapsedMilliseconds} totalUpdated={totalUpdated} skipped={totalSkipped}");
            return true;
        }
        catch (Exception ex)
        {
            // Any exception from the data access or the preference file ends the run with false,
            // and the done flag stays unset.
            NLogHelper.LogError(LogModuleType.DataBase, "Playlist JTProgramId backfill failed", ex);
            return false;
        }
    }

    /// <summary>
    /// 从节目计划 JSON 取 JTProgramId（可解析且值≥1）；硬解析失败视为可跳过
    /// </summary>
    public static bool TryExtractJtProgramId(string playlistJson, out int jtProgramId)
    {
        // Defaults to 1, so blank JSON, a null result or an id below 1 all yield 1 with true. For
        // example, a JTProgramId of 0 or -1 gives 1, and 7 gives 7.
        jtProgramId = 1;
        if (string.IsNullOrWhiteSpace(playlistJson))
            return true;

        try
        {
            JtPlayListData? data = iJsonConvert.DeserializeObject<JtPlayListData>(playlistJson);
            if (data != null && data.JTProgramId >= 1)
                jtProgramId = data.JTProgramId;
            return true;
        }
        catch (Exception ex)
        {
            NLogHelper.LogWarn(LogModuleType.DataBase, $"Playlist JTProgramId backfill: extract failed. {ex.Message}");
            // False only when deserialization throws, which Run treats as a skipped row.
            return false;
        }
    }
}
