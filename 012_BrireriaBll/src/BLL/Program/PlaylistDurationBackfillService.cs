/*
 * Fills in Playlist.TotalDuration for pending rows in batches, by converting each row's playlist
 * JSON and summing its duration. Once the database reports nothing pending, it records a
 * completion marker in shared preferences. ShouldStartBackfillWithoutDbCount checks only that
 * marker, NeedBackfill asks the database, and Run does the work. Rows whose JSON cannot be
 * converted are skipped for the rest of the run and left unchanged.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Brireria.Base.Log;
using Brireria.Base.Utils.Helper;
using Brireria.Core.Program.Convert;
using Brireria.Core.Program.DbAccess.DataAccess;
using Brireria.Core.Program.Model.Data;
using Brireria.Core.Program.Models.Entity;

namespace BLL.Program
{
    /// <summary>
    /// 首次启动（或旧库升级后）按批计算并持久化 Playlist.TotalDuration。
    /// </summary>
    public sealed class PlaylistDurationBackfillService
    {
        /// <summary>
        /// Rows fetched and processed per loop pass, plus the rows already skipped in the run.
        /// </summary>
        public const int BatchSize = 50;

        private static PlaylistDurationBackfillService _instance;

        /// <summary>
        /// Created on first access. The constructor is private, so Instance is the only way to
        /// obtain the service.
        /// </summary>
        public static PlaylistDurationBackfillService Instance =>
            _instance ?? (_instance = new PlaylistDurationBackfillService());

        private readonly PlaylistDataAccess _dataAccess = new PlaylistDataAccess();

        private PlaylistDurationBackfillService()
        {
        }

        public bool NeedBackfill()
        {
            return _dataAccess.CountPendingTotalDurationBackfill() > 0;
        }

        public bool ShouldStartBackfillWithoutDbCount()
        {
            // Only Run writes this marker, and only after the pending count reaches zero, so its
            // absence means the backfill has not finished. The stored value itself is not read.
            return !SharePreference.GetInstance("EvtavoSharePreference.json").TryGetValue("PlaylistTotalDurationBackfillDone", out string _);
        }

        /// <returns>true 表示已无待回填行且完成标记已写入。</returns>
        public bool Run()
        {
            var total = Stopwatch.StartNew();
            var batch = 0;
            var updated = 0;
            var skipped = 0;
            // Uuids whose duration could not be computed. They are not updated, so later fetches
            // may return them again, and they must be ignored there.
            var skippedUuids = new HashSet<string>();

            try
            {
                List<PlaylistDurationBackfillRow> rows;
                var batchUpdated = 0;
                var batchSkipped = 0;
                // Each fetch asks for BatchSize plus the number of rows skipped so far. After 3
                // skips the limit is 53, so the earlier skipped rows, if returned again, do not
                // crowd out 50 others.
                do
                {
                    // The loop continues only while the previous batch updated or newly skipped at
                    // least one row. A batch of rows already skipped or unchanged ends it instead
                    // of fetching again.
                    rows = _dataAccess.FetchPendingTotalDurationBatch(BatchSize + skippedUuids.Count);
                    if (rows.Count == 0)
                    {
                        break;
                    }

                    batch++;
                    var batchSw = Stopwatch.StartNew();
                    batchUpdated = 0;
                    batchSkipped = 0;

                    foreach (var row in rows)
                    {
                        if (skippedUuids.Contains(row.Uuid))
                        {
                            continue;
                        }

                        // A row that fails conversion is recorded and logged once, and its
                        // TotalDuration is not written.
                        if (!TryComputeDurationMs(row.PlaylistJson, row.ProgramType, out var durationMs))
                        {
                            skippedUuids.Add(row.Uuid);
                            batchSkipped++;
                            skipped++;
                            NLogHelper.LogWarn(LogModuleType.Default,
                                "Playlist duration backfill: skip uuid=" + row.Uuid + ", keep TotalDuration=-1");
                            continue;
                        }

                        var affected = _dataAccess.UpdateTotalDuration(row.Uuid, durationMs);
                        // Only rows the update actually changed are counted. A row with zero
                        // affected counts as neither updated nor skipped, so a batch where that
                        // happens for every row ends the loop.
                        if (affected > 0)
                        {
                            batchUpdated++;
                            updated++;
                        }
                    }

                    NLogHelper.LogInfo(LogModuleType.Program,
                        $"[PerfTiming][Backfill] batch={batch} rows={rows.Count} updated={batchUpdated} skipped={batchSkipped} " +
                        $"elapsedMs={batchSw.ElapsedMilliseconds} totalUpdated={updated}");
                }
                while (batchUpdated > 0 || batchSkipped > 0);

                // The loop can only end with rows in hand when its last batch updated nothing and
                // newly skipped nothing, for example a batch made only of earlier skipped rows.
                // That case is reported as a stall, and no marker is written.
                if (rows != null && rows.Count > 0 && batchUpdated == 0)
                {
                    NLogHelper.LogError(LogModuleType.Default, $"Playlist duration backfill stalled: batch={batch} had {rows.Count} pending rows but none updated");
                    return false;
                }

                // Even after an empty fetch the pending rows are recounted, and the marker is
                // written only when that count is zero.
                if (_dataAccess.CountPendingTotalDurationBackfill() > 0)
                {
                    NLogHelper.LogWarn(LogModuleType.Default, $"Playlist duration backfill incomplete: pending rows remain, updated={updated} skipped={skipped}");
                    return false;
                }

                SharePreference.GetInstance("EvtavoSharePreference.json").SetValue(
                    "PlaylistTotalDurationBackfillDone",
                    "1");

                NLogHelper.LogInfo(LogModuleType.Program,
                    $"[PerfTiming][Backfill] complete elapsedMs={total.ElapsedMilliseconds} totalUpdated={updated} skipped={skipped}");
                return true;
            }
            catch (Exception ex)
            {
                // Any exception, from the database or the preference store, ends the run with
                // false and leaves the marker unset.
                NLogHelper.LogError(LogModuleType.Default, "Playlist duration backfill failed", ex);
                return false;
            }
        }

        public static bool TryComputeDurationMs(string playlistJson, ProgramType programType, out long durationMs)
        {
            durationMs = 0;
            // Empty or whitespace JSON counts as success with a duration of 0, so such rows are
            // written as 0 rather than skipped.
            if (string.IsNullOrWhiteSpace(playlistJson))
            {
                return true;
            }

            try
            {
                // A throwaway entity with a fresh Guid and TotalDuration -1 is built, because
                // ConvertPlayListData takes an entity rather than raw JSON.
                var playlistEntity = new PlaylistEntity
                {
                    Uuid = System.Guid.NewGuid().ToString(),
                    PlaylistJson = playlistJson,
                    ProgramType = programType,
                    TotalDuration = -1
                };
                var playListData = ConvertPlayListData.ToPlayListData(playlistEntity);
                durationMs = Brireria.Core.Program.Utils.GetTotalDurationByPlayListData(playListData, false);
                return true;
            }
            catch (Exception ex)
            {
                // A failure is logged with the numeric program type and returned as false, with
                // durationMs left at 0.
                NLogHelper.LogWarn(LogModuleType.Default,
                    $"Playlist duration backfill: compute failed programType={(int)programType}. {ex.Message}");
                return false;
            }
        }

        /// <summary>计算失败返回 0（调用方需打日志）。</summary>
        public static long ComputeDurationMs(string playlistJson, ProgramType programType)
        {
            // A failure and empty JSON both give 0 here, so the return value alone cannot tell
            // them apart.
            return TryComputeDurationMs(playlistJson, programType, out var durationMs) ? durationMs : 0;
        }
    }
}
