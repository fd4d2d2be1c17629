/*
 * Runs the two Playlist column backfills, TotalDuration and JTProgramId, as one step, and reports
 * a need or a failure if either of them does.
 */
using Brireria.Base.Log;

namespace BLL.Program
{
    /// <summary>统一执行 Playlist 表列回填（TotalDuration、JTProgramId）。</summary>
    public static class PlaylistColumnBackfillService
    {
        public static bool ShouldStartBackfillWithoutDbCount()
        {
            // True when either service says so. For the duration service this means its completion
            // marker is absent, decided without a database query.
            return PlaylistDurationBackfillService.Instance.ShouldStartBackfillWithoutDbCount()
                   || PlaylistJtProgramIdBackfillService.Instance.ShouldStartBackfillWithoutDbCount();
        }

        public static bool NeedBackfill()
        {
            return PlaylistDurationBackfillService.Instance.NeedBackfill()
                   || PlaylistJtProgramIdBackfillService.Instance.NeedBackfill();
        }

        public static bool Run()
        {
            // Both steps always run, the second even when the first fails. A failed step is only
            // logged, and the result is true only when both succeed.
            var durationOk = PlaylistDurationBackfillService.Instance.Run();
            if (!durationOk)
            {
                NLogHelper.LogError(LogModuleType.Program, "Playlist column backfill: duration step failed; will retry on next launch");
            }

            var jtOk = PlaylistJtProgramIdBackfillService.Instance.Run();
            if (!jtOk)
            {
                NLogHelper.LogError(LogModuleType.Program, "Playlist column backfill: JTProgramId step failed; will retry on next launch");
            }

            return durationOk && jtOk;
        }
    }
}
