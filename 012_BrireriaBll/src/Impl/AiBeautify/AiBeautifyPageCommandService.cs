/*
 * Carries out page-level commands while keeping three stores in step: repository rows, the
 * in-memory cache and the asset directories on disk. Each command changes the row first, then the
 * cache, then disk. The cache gets an entry only after a successful upsert and loses entries on
 * delete. Page images are shared by md5 across pages, so the md5s are read before rows are
 * deleted. They are counted and offered for release afterwards, when the deleted rows no longer
 * add to the count. Disk and release failures are logged and do not change the returned value.
 * Revert and delete then notify the status feed.
 */
using System;
using System.IO;
using System.Linq;
using DB.DAL.DBModels;
using Brireria.Base.Log;
using Brireria.Bll.Interface.AiBeautify;
using Brireria.Core.AiBeautify.Asset;
using Brireria.Core.AiBeautify.Model;
using Brireria.Core.AiBeautify.Repository;
using Brireria.Core.Program.Model.Data;

namespace Brireria.Bll.Impl.AiBeautify
{
    /// <summary>默认命令服务：撤回、保存并发布标记、页美化图更新、删除与复制。</summary>
    public sealed class AiBeautifyPageCommandService : IAiBeautifyPageCommandService
    {
        private readonly AiBeautifyPageRepository _repo;
        private readonly AiBeautifyPageMemoryCache _cache;
        private readonly AiBeautifyAssetStore _assets;

        public AiBeautifyPageCommandService(AiBeautifyPageRepository repo,
            AiBeautifyPageMemoryCache cache,
            AiBeautifyAssetStore assets)
        {
            _repo = repo ?? throw new ArgumentNullException(nameof(repo));
            _cache = cache ?? throw new ArgumentNullException(nameof(cache));
            _assets = assets ?? throw new ArgumentNullException(nameof(assets));
        }

        public bool RevertToOriginal(string playListUuid, string pageUuid)
        {
            NLogHelper.LogInfo(LogModuleType.Other,
                "【AiBeautify】RevertToOriginal pl=" + playListUuid + " page=" + pageUuid);
            // 已保存/发布的物化页（CanRevertToOriginal=0 且 Ready）禁止撤回
            var reverted = _repo.Get(playListUuid, pageUuid, AiPageFeatureKind.BeautifyImage);
            // The block applies only when a row exists. With no row, the delete, cache removal and
            // directory cleanup still run.
            if (reverted != null && reverted.CanRevertToOriginal == 0
                && reverted.BeautifyStatus == BeautifyStatus.Ready)
            {
                NLogHelper.LogWarn(LogModuleType.Other,
                    "【AiBeautify】RevertToOriginal blocked（已保存/发布物化）pl="
                    + playListUuid + " page=" + pageUuid);
                return false;
            }
            // Captured before the row is deleted, because the md5 cannot be read afterwards. The
            // release then counts the remaining references without this page: if one other page
            // still uses the image, the count is 1.
            var oldMd5 = reverted?.PageImageMd5;

            var ok = _repo.Delete(playListUuid, pageUuid, AiPageFeatureKind.BeautifyImage);
            // The cache entry is dropped whatever the delete returned.
            _cache.Remove(playListUuid, pageUuid);
            // 物理删除页目录
            try
            {
                _assets.DeletePageDir(playListUuid, pageUuid);
            }
            catch (Exception ex)
            {
                NLogHelper.LogError(LogModuleType.Other,
                    "【AiBeautify】RevertToOriginal DeletePageDir failed pl=" + playListUuid + " page=" + pageUuid, ex);
            }

            // 按 md5 引用计数回收全局单例图（仍有引用则保留）
            try
            {
                ReleasePageImageIfNeeded(oldMd5);
            }
            catch (Exception ex)
            {
                NLogHelper.LogError(LogModuleType.Other,
                    "【AiBeautify】RevertToOriginal ReleasePageImage failed pl=" + playListUuid + " md5=" + oldMd5, ex);
            }
            NLogHelper.LogInfo(LogModuleType.Other,
                $"【AiBeautify】RevertToOriginal done ok={ok} pl={playListUuid} page={pageUuid}");
            // The feed is notified even when the delete reported false.
            BroadcastStatusFeed(playListUuid, pageUuid, "RevertToOriginal");
            return ok;
        }

        // 撤回/删除共用的状态广播，异常只记日志
        private static void BroadcastStatusFeed(string playListUuid, string pageUuid, string reason)
        {
            try
            {
                // When no feed is registered, the null-conditional call does nothing.
                AiBeautifyServices.AiStatusFeed?.OnBeautifyRowChanged(playListUuid, pageUuid);
            }
            catch (Exception ex)
            {
                NLogHelper.LogError(LogModuleType.Other,
                    $"【AiBeautify】StatusFeed broadcast failed ({reason}) pl={playListUuid} page={pageUuid}", ex);
            }
        }

        public bool MarkSavedOrPublished(string playListUuid, string pageUuid)
        {
            var row = _repo.Get(playListUuid, pageUuid, AiPageFeatureKind.BeautifyImage);
            if (row == null)
            {
                NLogHelper.LogInfo(LogModuleType.Other,
                    "【AiBeautify】MarkSavedOrPublished miss pl=" + playListUuid + " page=" + pageUuid);
                return false;
            }
            // 0 is the value RevertToOriginal treats as saved or published. The cache is refreshed
            // only when the upsert succeeds.
            row.CanRevertToOriginal = 0;
            var ok = _repo.Upsert(row);
            if (ok) _cache.Put(AiBeautifyPageMemoryCache.FromEntity(row));
            NLogHelper.LogInfo(LogModuleType.Other,
                $"【AiBeautify】MarkSavedOrPublished ok={ok} pl={playListUuid} page={pageUuid}");
            return ok;
        }

        public bool MarkAllSavedOrPublished(string playListUuid)
        {
            // Rather than patching each cached entry after the bulk update, all of the playlist's
            // cache entries are dropped, so none keeps the old flag. The result is true whatever
            // the affected count is.
            var affected = _repo.MarkAllByPlayList(playListUuid);
            _cache.RemoveByPlayList(playListUuid);
            NLogHelper.LogInfo(LogModuleType.Other,
                $"【AiBeautify】MarkAllSavedOrPublished pl={playListUuid} affected={affected}");
            return true;
        }

        /// <summary>
        /// 用源图文件更新页美化图：写入资源库得到新 md5 并更新行；md5 未变则幂等返回。旧图保留。
        /// </summary>
        public bool UpsertPageImage(string playListUuid, string pageUuid, string sourcePngAbsolutePath)
        {
            var row = _repo.Get(playListUuid, pageUuid, AiPageFeatureKind.BeautifyImage);
            if (row == null)
            {
                NLogHelper.LogInfo(LogModuleType.Other,
                    "【AiBeautify】UpsertPageImage miss pl=" + playListUuid + " page=" + pageUuid);
                return false;
            }
            // The source file is written into the store before the comparison, so the idempotent
            // branch still writes the file but leaves the row and cache untouched. An empty old
            // md5 always counts as a change, and the comparison ignores case.
            var newMd5 = _assets.WritePageImageFromFile(sourcePngAbsolutePath);
            var oldMd5 = row.PageImageMd5;
            if (!string.IsNullOrEmpty(oldMd5) && string.Equals(oldMd5, newMd5, StringComparison.OrdinalIgnoreCase))
            {
                NLogHelper.LogDebug(LogModuleType.Other,
                    $"【AiBeautify】UpsertPageImage idempotent md5={newMd5} pl={playListUuid} page={pageUuid}");
                return true;
            }
            // The previous image is not released here. UpsertPageImageFromEdit does that after a
            // successful update.
            row.PageImageMd5 = newMd5;
            if (!_repo.Upsert(row))
            {
                NLogHelper.LogInfo(LogModuleType.Other,
                    "【AiBeautify】UpsertPageImage Upsert failed pl=" + playListUuid + " page=" + pageUuid);
                return false;
            }
            _cache.Put(AiBeautifyPageMemoryCache.FromEntity(row));
            NLogHelper.LogInfo(LogModuleType.Other,
                $"【AiBeautify】UpsertPageImage ok pl={playListUuid} page={pageUuid} md5={newMd5} oldMd5={oldMd5}(kept)");
            return true;
        }

        /// <summary>
        /// 编辑后另存的美化图：同 UpsertPageImage，成功后旧图无引用则释放（文件被占用时跳过）。
        /// </summary>
        public bool UpsertPageImageFromEdit(string playListUuid, string pageUuid, string sourcePngAbsolutePath)
        {
            // Read before UpsertPageImage overwrites the row. A missing row yields null and the
            // update then fails.
            var oldMd5 = _repo.Get(playListUuid, pageUuid, AiPageFeatureKind.BeautifyImage)?.PageImageMd5;
            if (!UpsertPageImage(playListUuid, pageUuid, sourcePngAbsolutePath)) return false;
            if (string.IsNullOrWhiteSpace(oldMd5)) return true;
            try
            {
                // Counted after the row now points at the new md5. For example, if old md5 A was
                // used only by this page, the count is 0 when handed to the store.
                var refCount = _repo.CountByPageImageMd5(oldMd5);
                _assets.ReleasePageImageIfOrphan(oldMd5, refCount);
                NLogHelper.LogInfo(LogModuleType.Other,
                    $"【AiBeautify】UpsertPageImageFromEdit 生新删旧 pl={playListUuid} page={pageUuid} oldMd5={oldMd5} remaining={refCount}");
            }
            catch (IOException ioex)
            {
                // 旧图被占用，跳过
                NLogHelper.LogWarn(LogModuleType.Other,
                    $"【AiBeautify】UpsertPageImageFromEdit 旧图删除被占用跳过 pl={playListUuid} page={pageUuid} oldMd5={oldMd5}: {ioex.Message}");
            }
            catch (Exception ex)
            {
                NLogHelper.LogWarn(LogModuleType.Other,
                    $"【AiBeautify】UpsertPageImageFromEdit 旧图删除 failed pl={playListUuid} page={pageUuid} oldMd5={oldMd5}: {ex.Message}");
            }
            return true;
        }

        /// <summary>
        /// 删除节目单的全部美化数据：DB 删全部行、逐页删磁盘目录、按 md5 引用计数释放全局单例图，
        /// 再尝试删除节目单资源空目录。
        /// </summary>
        public bool DeleteByPlayList(string playListUuid)
        {
            // Listed before deletion because these rows are still needed afterwards for their page
            // directories and md5s.
            var rows = _repo.ListByPlayList(playListUuid).ToList();

            // 先收集涉及的 md5 集合（去重），DB 行删完后再计数释放
            var md5Set = rows.Select(r => r.PageImageMd5)
                .Where(m => !string.IsNullOrWhiteSpace(m))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            // Rows are deleted before counting, so shared images are judged on references from
            // other playlists only. For example, md5 X used by two pages here and one elsewhere is
            // released once and sees a count of 1.
            var ok = _repo.DeleteByPlayList(playListUuid);
            _cache.RemoveByPlayList(playListUuid);

            // 物理删除各页目录
            foreach (var row in rows)
            {
                try
                {
                    // Each directory is deleted in its own try block, so one failure does not stop
                    // cleanup of the remaining pages.
                    _assets.DeletePageDir(row.PlayListUuid, row.PageUuid);
                }
                catch (Exception ex)
                {
                    NLogHelper.LogError(LogModuleType.Other,
                        "【AiBeautify】DeleteByPlayList DeletePageDir failed pl=" + row.PlayListUuid + " page=" + row.PageUuid, ex);
                }
            }

            // 按 md5 引用计数释放单例图
            foreach (var m in md5Set)
            {
                try
                {
                    ReleasePageImageIfNeeded(m);
                }
                catch (Exception ex)
                {
                    NLogHelper.LogError(LogModuleType.Other,
                        "【AiBeautify】DeleteByPlayList ReleasePageImage failed pl=" + playListUuid + " md5=" + m, ex);
                }
            }

            // 尝试删除节目单资源空目录（非空则跳过）
            try
            {
                // The playlist directory under the store root is removed only when it is empty,
                // and anything still inside leaves it in place.
                var plDir = Path.Combine(_assets.Root, playListUuid);
                if (Directory.Exists(plDir) && !Directory.EnumerateFileSystemEntries(plDir).Any())
                {
                    Directory.Delete(plDir);
                }
            }
            catch (Exception ex)
            {
                NLogHelper.LogError(LogModuleType.Other,
                    "【AiBeautify】DeleteByPlayList remove empty pl dir failed pl=" + playListUuid, ex);
            }

            NLogHelper.LogInfo(LogModuleType.Other,
                $"【AiBeautify】DeleteByPlayList ok={ok} pl={playListUuid} pages={rows.Count}");
            // An empty page uuid reports the change for the whole playlist.
            BroadcastStatusFeed(playListUuid, string.Empty, "DeleteByPlayList");
            return ok;
        }

        /// <summary>复制页时拷贝页资源目录并为新页写入美化行；源页无记录或未就绪时无需复制。失败时回滚新页目录。</summary>
        public bool CopyPageAssets(string oldPlayListUuid, string oldPageUuid, string newPlayListUuid, string newPageUuid)
        {
            var oldRow = _repo.Get(oldPlayListUuid, oldPageUuid, AiPageFeatureKind.BeautifyImage);
            // No row or not Ready counts as success, since there is nothing to copy.
            if (oldRow == null || oldRow.BeautifyStatus != BeautifyStatus.Ready)
            {
                // 源页无美化记录或未就绪，无复制需求
                NLogHelper.LogDebug(LogModuleType.Other,
                    "【AiBeautify】CopyPageAssets no-op pl=" + oldPlayListUuid + " page=" + oldPageUuid);
                return true;
            }
            try
            {
                _assets.CopyPageDir(oldPlayListUuid, oldPageUuid, newPlayListUuid, newPageUuid);
                // The new row copies the md5 of the old row, so both pages now reference the same
                // image and its reference count rises by one. TaskId is not carried over.
                var newRow = new AiBeautifyPageEntity
                {
                    PlayListUuid = newPlayListUuid,
                    PageUuid = newPageUuid,
                    Kind = AiPageFeatureKind.BeautifyImage,
                    TaskId = null,
                    BeautifyStatus = oldRow.BeautifyStatus,
                    CanRevertToOriginal = oldRow.CanRevertToOriginal,
                    PageImageMd5 = oldRow.PageImageMd5
                };
                newRow.State = oldRow.State;
                // When the row cannot be saved, the copied directory is removed so no files remain
                // without a row. The source page is never touched.
                if (!_repo.Upsert(newRow))
                {
                    try
                    {
                        _assets.DeletePageDir(newPlayListUuid, newPageUuid);
                    }
                    catch (Exception rollbackEx)
                    {
                        NLogHelper.LogError(LogModuleType.Other, "【AiBeautify】CopyPageAssets rollback DeletePageDir failed", rollbackEx);
                    }
                    return false;
                }
                _cache.Put(AiBeautifyPageMemoryCache.FromEntity(newRow));
                NLogHelper.LogInfo(LogModuleType.Other,
                    $"【AiBeautify】CopyPageAssets ok {oldPlayListUuid}/{oldPageUuid} -> {newPlayListUuid}/{newPageUuid}");
                return true;
            }
            catch (Exception ex)
            {
                NLogHelper.LogError(LogModuleType.Other, "【AiBeautify】CopyPageAssets failed", ex);
                try
                {
                    _assets.DeletePageDir(newPlayListUuid, newPageUuid);
                }
                catch (Exception rollbackEx)
                {
                    NLogHelper.LogError(LogModuleType.Other, "【AiBeautify】CopyPageAssets rollback DeletePageDir failed", rollbackEx);
                }
                return false;
            }
        }

        /// <summary>
        /// 删除页时同步清理：DB 删本页各功能行、删页目录，并按 md5 引用计数释放美化图单例。
        /// </summary>
        public bool DeleteByPage(string playListUuid, string pageUuid)
        {
            // The Asr row is removed too, but its result is ignored. Only the BeautifyImage delete
            // decides the return value.
            _repo.Delete(playListUuid, pageUuid, AiPageFeatureKind.Asr);

            // 删除美化行前先读 md5 记待释放
            string oldMd5 = _repo.Get(playListUuid, pageUuid, AiPageFeatureKind.BeautifyImage)?.PageImageMd5;

            var ok = _repo.Delete(playListUuid, pageUuid, AiPageFeatureKind.BeautifyImage);
            _cache.Remove(playListUuid, pageUuid);
            try
            {
                _assets.DeletePageDir(playListUuid, pageUuid);
            }
            catch (Exception ex)
            {
                NLogHelper.LogError(LogModuleType.Other,
                    "【AiBeautify】DeleteByPage DeletePageDir failed pl=" + playListUuid + " page=" + pageUuid, ex);
            }

            // 释放 md5 单例
            try
            {
                ReleasePageImageIfNeeded(oldMd5);
            }
            catch (Exception ex)
            {
                NLogHelper.LogError(LogModuleType.Other,
                    "【AiBeautify】DeleteByPage ReleasePageImage failed pl=" + playListUuid + " md5=" + oldMd5, ex);
            }
            BroadcastStatusFeed(playListUuid, pageUuid, "DeleteByPage");
            return ok;
        }

        private void ReleasePageImageIfNeeded(string md5LowerHex)
        {
            // A null or blank md5, such as from a missing row, is a no-op.
            if (string.IsNullOrWhiteSpace(md5LowerHex)) return;
            // The count is taken at call time, so callers delete the relevant rows first. The
            // store decides from this count whether the image is removed.
            var refCount = _repo.CountByPageImageMd5(md5LowerHex);

            _assets.ReleasePageImageIfOrphan(md5LowerHex, refCount);
        }
    }
}
