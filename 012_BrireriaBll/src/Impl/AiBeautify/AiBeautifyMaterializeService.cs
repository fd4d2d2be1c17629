/*
 * Turns a playlist's finished AI page images into ordinary canvas content. Repository rows that
 * are Ready and carry an image md5 are matched to scenes of the loaded playlist. Each matching
 * scene is replaced as a whole by a full-page picture that points at the asset store path. A
 * thumbnail is written when a writer is attached, and the playlist is saved once through the
 * injected update delegate. The queued entry point runs the same batch on the background queue,
 * and the refresh path redoes a single page only if it already has the materialized shape.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Brireria.Base.Log;
using Brireria.Base.Threading;
using Brireria.Core.AiBeautify.Asset;
using Brireria.Core.AiBeautify.Model;
using Brireria.Core.AiBeautify.Repository;
using Brireria.Core.Program.Model.Data;

namespace Brireria.Bll.Impl.AiBeautify
{
    /// <summary>
    /// 「保存并发布」时将 AI 美化成果物化回节目画布数据：
    /// 把已就绪的页整页替换成一个“整页美化图 picture 控件”，生成缩略图后持久化节目单。
    /// </summary>
    public sealed class AiBeautifyMaterializeService
    {
        private readonly AiBeautifyPageRepository _repo;
        private readonly AiBeautifyAssetStore _assets;
        // 发布持久化（返回是否成功）
        private readonly Func<PlayListData, bool> _updatePlayList;
        private readonly Func<string, PlayListData> _getPlayList;       // 加载节目单
        /// <summary>
        /// Volatile so that a writer attached after construction is seen by work already running on
        /// background queue threads; while it is null, thumbnail writing is silently skipped.
        /// </summary>
        private volatile IAiBeautifyPageThumbnailWriter _thumbnailWriter; // 物化写缩略图

        public AiBeautifyMaterializeService(AiBeautifyPageRepository repo,
            AiBeautifyAssetStore assets,
            Func<PlayListData, bool> updatePlayList,
            Func<string, PlayListData> getPlayList,
            IAiBeautifyPageThumbnailWriter thumbnailWriter = null)
        {
            _repo = repo ?? throw new ArgumentNullException(nameof(repo));
            _assets = assets ?? throw new ArgumentNullException(nameof(assets));
            _updatePlayList = updatePlayList ?? throw new ArgumentNullException(nameof(updatePlayList));
            _getPlayList = getPlayList ?? throw new ArgumentNullException(nameof(getPlayList));
            _thumbnailWriter = thumbnailWriter;
        }

        /// <summary>
        /// 注入缩略图写入器。
        /// </summary>
        public void AttachThumbnailWriter(IAiBeautifyPageThumbnailWriter writer)
        {
            _thumbnailWriter = writer;      // volatile 引用赋值，对同步/后台调用均可见
        }

        /// <summary>
        /// 「保存并发布」回调：在后台队列里跑物化，立即返回，不阻塞发布回调链；异常只记日志。
        /// </summary>
        public Task MaterializeMarkedPlayListQueuedAsync(string playListUuid)
        {
            // The token is not used. Any exception from the batch is logged with the playlist uuid
            // and turned into a result of 0 pages.
            return BackgroundTaskQueue.Instance.RunAsync(token =>
            {
                try
                {
                    return MaterializeMarkedPlayList(playListUuid);
                }
                catch (Exception ex)
                {
                    NLogHelper.LogError(LogModuleType.Other,
                        "【AiBeautify】Materialize after mark failed pl=" + playListUuid, ex);
                    return 0;
                }
            }, TaskPriority.Normal);
        }

        /// <summary>
        /// 物化节目单中的美化页：对每个 Ready 且有美化图 md5 的行，把对应页替换为整页 picture 控件并写缩略图；
        /// 有页被替换时持久化节目单。返回替换的页数。
        /// </summary>
        public int MaterializeMarkedPlayList(string playListUuid)
        {
            // A null list from the repository is treated as empty, and with no rows the playlist
            // is never loaded.
            var rows = _repo.ListByPlayList(playListUuid, AiPageFeatureKind.BeautifyImage)?.ToList()
                       ?? new List<AiBeautifyPageEntity>();
            if (rows.Count == 0) return 0;
            var pl = _getPlayList(playListUuid);

            if (pl == null)
            {
                NLogHelper.LogWarn(LogModuleType.Other, "【AiBeautify】Materialize miss playlist pl=" + playListUuid);
                return 0;
            }

            int done = 0;
            foreach (var row in rows)
            {
                // Rows that are not Ready or have no md5 are logged and skipped, and they do not
                // count toward the returned total.
                if (row.BeautifyStatus != BeautifyStatus.Ready || string.IsNullOrWhiteSpace(row.PageImageMd5))
                { NLogHelper.LogInfo(LogModuleType.Other, $"【AiBeautify】Materialize skip（非Ready或无图）pl={playListUuid} page={row.PageUuid} status={row.BeautifyStatus} md5={row.PageImageMd5}"); continue; }

                // Pages are matched by ordinal string equality between the scene's Uuid.ToString()
                // and the stored PageUuid, so both must use the same text format.
                var scene = pl.SceneItems?.FirstOrDefault(s => s.Uuid.ToString() == row.PageUuid);
                if (scene?.Page == null)
                { NLogHelper.LogWarn(LogModuleType.Other, "【AiBeautify】Materialize miss scene pl=" + playListUuid + " page=" + row.PageUuid); continue; }

                // The md5 is trimmed and lower-cased the same way for the picture and for the
                // thumbnail source, so both resolve to one asset path.
                ReplaceSceneWithPicture(pl, scene, row.PageImageMd5.Trim().ToLowerInvariant());
                _thumbnailWriter?.Write(
                    _assets.PageImagePath(row.PageImageMd5.Trim().ToLowerInvariant()),
                    playListUuid, row.PageUuid);
                done++;
            }

            // The playlist is saved once for all replaced pages, or not at all when none were
            // replaced. The save result is only logged: with 3 rows of which 2 are Ready with a
            // scene, one save happens and 2 is returned even if that save fails.
            if (done > 0)
            {
                // 发布持久化
                bool ok = _updatePlayList(pl);

                NLogHelper.LogInfo(LogModuleType.Other,
                    $"【AiBeautify】Materialize ok={ok} pages={done} pl={playListUuid}");
            }
            return done;
        }

        /// <summary>
        /// 已物化页（页内只剩一个整页美化图控件）重新生成后：原地整页替换为新美化图、写缩略图并持久化节目单。
        /// 行未就绪、页不存在或页不是已物化形态时返回 false。
        /// </summary>
        public bool RefreshMaterializedPage(string playListUuid, string pageUuid)
        {
            var row = _repo.Get(playListUuid, pageUuid, AiPageFeatureKind.BeautifyImage);
            if (row == null || row.BeautifyStatus != BeautifyStatus.Ready || string.IsNullOrWhiteSpace(row.PageImageMd5))
                return false;
            var pl = _getPlayList(playListUuid);
            var scene = pl?.SceneItems?.FirstOrDefault(s => s.Uuid.ToString() == pageUuid);
            if (scene?.Page == null) return false;
            // 只处理已物化的页：页内仅有一个整页美化图控件
            if (scene.Page.WidgetContainers?.Count != 1
                || scene.Page.WidgetContainers[0].Name != "AiBeautifyPageImage")
                return false;

            ReplaceSceneWithPicture(pl, scene, row.PageImageMd5.Trim().ToLowerInvariant());
            _thumbnailWriter?.Write(
                _assets.PageImagePath(row.PageImageMd5.Trim().ToLowerInvariant()),
                playListUuid, pageUuid);
            // 落盘持久化
            bool ok = _updatePlayList(pl);
            NLogHelper.LogInfo(LogModuleType.Other,
                $"【AiBeautify】Materialize refresh ok={ok} pl={playListUuid} page={pageUuid} md5={row.PageImageMd5}");
            // Unlike the batch method, this returns the save result rather than a count.
            return ok;
        }

        /// <summary>
        /// 用一个全屏 picture 控件整体替换该页，图片路径为美化图在资源库中的落盘路径。
        /// </summary>
        private void ReplaceSceneWithPicture(PlayListData playList, SceneData scene, string md5LowerHex)
        {
            string absPath = _assets.PageImagePath(md5LowerHex);
            AiBeautifyPagePictureBuilder.Replace(playList, scene, md5LowerHex, absPath, "AiBeautify Materialize");
        }
    }
}
