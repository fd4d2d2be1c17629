/*
 * Runs after the program list copies or deletes a playlist or page, and copies or deletes the
 * matching AI beautify page assets. Each hook accepts an optional delegate. Without one, it calls
 * AiBeautifyServices.PageCommand, and when that service is null the default delegate returns true,
 * so nothing happens and nothing is logged. Exceptions are caught and logged and never reach the
 * list operation.
 */
using Brireria.Base.Log;
using Brireria.Bll.Impl.AiBeautify;
using Brireria.Bll.Interface.AiBeautify;

namespace Brireria.UI.Program.AiBeautify;

/// <summary>
/// 节目列表复制 / 删除钩子。
/// </summary>
public static class AiBeautifyListLifecycleHooks
{
    public static void AfterCopyPlayList(
        string oldPlayListUuid,
        IReadOnlyList<string> oldPageUuidsInOrder,
        string newPlayListUuid,
        IReadOnlyList<string> newPageUuidsInOrder,
        Func<string, string, string, string, bool>? copyPageAssets = null)
    {
        // Old and new pages are paired by index, so differing counts would mismatch pages. In that
        // case the mismatch is logged and nothing is copied.
        if (oldPageUuidsInOrder.Count != newPageUuidsInOrder.Count)
        {
            NLogHelper.LogError(
                LogModuleType.Register,
                $"【AiBeautify】AfterCopyPlayList page count mismatch old={oldPageUuidsInOrder.Count} new={newPageUuidsInOrder.Count}");
            return;
        }

        Func<string, string, string, string, bool> copy = copyPageAssets
                                                        ?? ((oPl, oPg, nPl, nPg) => AiBeautifyServices.PageCommand?.CopyPageAssets(oPl, oPg, nPl, nPg) ?? true);

        // Each pair is copied on its own, and a false result or exception on one pair is logged
        // without stopping the others. For example, old [a,b] and new [x,y] copy a to x, then b to
        // y.
        for (var i = 0; i < oldPageUuidsInOrder.Count; i++)
        {
            try
            {
                if (!copy(oldPlayListUuid, oldPageUuidsInOrder[i], newPlayListUuid, newPageUuidsInOrder[i]))
                {
                    NLogHelper.LogInfo(LogModuleType.Register, $"【AiBeautify】CopyPageAssets returned false i={i}");
                }
            }
            catch (Exception ex)
            {
                NLogHelper.LogError(LogModuleType.Register, $"【AiBeautify】CopyPageAssets exception i={i}", ex);
            }
        }
    }

    public static void AfterCopyPage(
        string playListUuid,
        string oldPageUuid,
        string newPageUuid,
        Func<string, string, string, string, bool>? copyPageAssets = null)
    {
        Func<string, string, string, string, bool> copy = copyPageAssets
                                                        ?? ((oPl, oPg, nPl, nPg) => AiBeautifyServices.PageCommand?.CopyPageAssets(oPl, oPg, nPl, nPg) ?? true);
        try
        {
            // A page copy stays within one playlist, so the same playlist uuid is passed as both
            // source and target.
            if (!copy(playListUuid, oldPageUuid, playListUuid, newPageUuid))
            {
                NLogHelper.LogInfo(LogModuleType.Register, "【AiBeautify】AfterCopyPage CopyPageAssets false pl=" + playListUuid);
            }
        }
        catch (Exception ex)
        {
            NLogHelper.LogError(LogModuleType.Register, "【AiBeautify】AfterCopyPage exception pl=" + playListUuid, ex);
        }
    }

    public static void AfterDeletePage(string playListUuid, string pageUuid, Func<string, string, bool>? deleteByPage = null)
    {
        Func<string, string, bool> del = deleteByPage ?? ((pl, pg) => AiBeautifyServices.PageCommand?.DeleteByPage(pl, pg) ?? true);
        try
        {
            // The boolean result is ignored. Only an exception is logged.
            del(playListUuid, pageUuid);
        }
        catch (Exception ex)
        {
            NLogHelper.LogError(LogModuleType.Register, "【AiBeautify】AfterDeletePage exception pl=" + playListUuid + " page=" + pageUuid, ex);
        }
    }

    public static void AfterDeletePlayList(string playListUuid, Func<string, bool>? deleteByPlayList = null)
    {
        Func<string, bool> del = deleteByPlayList ?? (pl => AiBeautifyServices.PageCommand?.DeleteByPlayList(pl) ?? true);
        try
        {
            // As with page deletion, only exceptions are logged and a false result passes
            // silently.
            del(playListUuid);
        }
        catch (Exception ex)
        {
            NLogHelper.LogError(LogModuleType.Register, "【AiBeautify】AfterDeletePlayList exception pl=" + playListUuid, ex);
        }
    }
}
