/*
 * Persists an exported page PNG through an injectable upsert delegate, then refreshes that page's
 * materialized result only when the upsert reports success. Input checks, the upsert and the
 * refresh are layered so that failures end as a false return or a log entry instead of escaping as
 * exceptions. A failed refresh is logged, but the method still returns true because the upsert
 * succeeded.
 */
using System.IO;
using Brireria.Base.Log;
using Brireria.Bll.Impl.AiBeautify;

namespace Brireria.UI.Program.AiBeautify.Editor;

/// <summary>
/// AiBeautify 编辑器「确认」按钮后，把刚 Export 出来的页 PNG 通过 Bll 命令 UPSERT 到库中，
/// 成功后刷新该页的物化结果。
/// </summary>
/// <remarks>
/// 调用是<b>软失败</b>：写库失败不影响文件已经落盘。
/// 真实路径会走 <see cref="AiBeautifyServices.PageCommand"/> 的 <c>UpsertPageImageFromEdit</c>，
/// 测试可以通过 <paramref name="upsert"/> 完全替换掉底层写库动作。
/// </remarks>
public static class AiBeautifyPersistPageImageHook
{
    /// <summary>把刚导出的页 PNG UPSERT 到 DB。</summary>
    /// <param name="playListUuid">播放清单 UUID。</param>
    /// <param name="pageUuid">页 UUID。</param>
    /// <param name="exportedPngAbsolutePath">
    /// 指向刚导出的 PNG 绝对路径；本方法只检查 null/空白与文件不存在。
    /// </param>
    /// <param name="upsert">测试注入点，默认走 <c>AiBeautifyServices.PageCommand.UpsertPageImageFromEdit</c>。</param>
    /// <returns>落库是否成功（未装配命令、路径无效、写库返回 false、抛异常均返回 false）。</returns>
    public static bool TryUpsert(
        string playListUuid,
        string pageUuid,
        string exportedPngAbsolutePath,
        Func<string, string, string, bool>? upsert = null)
    {
        // The file must exist at the moment of the call; any failing check returns false without
        // logging anything.
        if (string.IsNullOrWhiteSpace(playListUuid)
            || string.IsNullOrWhiteSpace(pageUuid)
            || string.IsNullOrWhiteSpace(exportedPngAbsolutePath)
            || !File.Exists(exportedPngAbsolutePath))
        {
            return false;
        }

        // With no injected delegate and no PageCommand registered, the null-conditional call
        // yields null and ?? turns it into false.
        Func<string, string, string, bool> actualUpsert = upsert ?? (static (pl, page, path) =>
            AiBeautifyServices.PageCommand?.UpsertPageImageFromEdit(pl, page, path) ?? false);

        try
        {
            bool ok = actualUpsert(playListUuid, pageUuid, exportedPngAbsolutePath);
            // Logged for both outcomes, so a false result without an exception still leaves a
            // trace.
            NLogHelper.LogInfo(
                LogModuleType.UIProgram,
                $"【AiBeautify】PersistPageImage Upsert pl={playListUuid} page={pageUuid} ok={ok}");
            if (ok)
            {
                // Has its own try so a refresh exception never reaches the outer catch and flips a
                // successful upsert to false; a null Materialize skips the refresh.
                try
                {
                    AiBeautifyServices.Materialize?.RefreshMaterializedPage(playListUuid, pageUuid);
                }
                catch (Exception refreshEx)
                {
                    NLogHelper.LogError(
                        LogModuleType.UIProgram,
                        "【AiBeautify】Materialize refresh after upsert failed pl=" + playListUuid + " page=" + pageUuid,
                        refreshEx);
                }
            }

            return ok;
        }
        catch (Exception ex)
        {
            // Reached by exceptions from the upsert delegate, whether default or injected, or from
            // the info log call.
            NLogHelper.LogError(
                LogModuleType.UIProgram,
                "【AiBeautify】PersistPageImage Upsert exception pl=" + playListUuid + " page=" + pageUuid,
                ex);
            return false;
        }
    }
}
