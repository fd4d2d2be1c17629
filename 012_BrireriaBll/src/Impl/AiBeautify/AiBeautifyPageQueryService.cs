/*
 * Answers page-level questions about AI beautify state by reading the repository, and refreshes
 * the shared memory cache as a side effect. GetPage always goes to the repository, then records
 * either the DTO or a miss in the cache. PrefetchIntoCache is just a GetPage whose result is
 * discarded, and TryPeekCached only sees what an earlier cache write left behind. HasLockingPages
 * scans a play list's rows, and LoadSubmitNodesFromLayers reads submit nodes from layer assets.
 */
using System;
using System.Collections.Generic;
using Brireria.Bll.Interface.AiBeautify;
using Brireria.Base.Log;
using Brireria.Core.AiBeautify.Asset;
using Brireria.Core.AiBeautify.Model;
using Brireria.Core.AiBeautify.Repository;

namespace Brireria.Bll.Impl.AiBeautify
{
    public sealed class AiBeautifyPageQueryService : IAiBeautifyPageQueryService
    {
        private readonly AiBeautifyPageRepository _repo;
        private readonly AiBeautifyPageMemoryCache _cache;
        private readonly AiBeautifyAssetStore _assets;

        public AiBeautifyPageQueryService(
            AiBeautifyPageRepository repo,
            AiBeautifyPageMemoryCache cache,
            AiBeautifyAssetStore assets)
        {
            // All three dependencies are required; passing null for any of them fails construction
            // with ArgumentNullException.
            _repo = repo ?? throw new ArgumentNullException(nameof(repo));
            _cache = cache ?? throw new ArgumentNullException(nameof(cache));
            _assets = assets ?? throw new ArgumentNullException(nameof(assets));
        }

        public AiBeautifyPageDto? GetPage(string playListUuid, string pageUuid)
        {
            // The cache is not consulted here, so each call costs a repository read and overwrites
            // any cached entry for this key.
            var entity = _repo.Get(playListUuid, pageUuid, AiPageFeatureKind.AiBeautify);
            if (entity == null)
            {
                _cache.PutMiss(playListUuid, pageUuid);
                NLogHelper.LogDebug(LogModuleType.LocalPlaylist,
                    "【AiBeautify】GetPage miss pl=" + playListUuid + " page=" + pageUuid);
                return null;
            }

            var dto = ToDto(entity);
            _cache.Put(dto);
            NLogHelper.LogDebug(LogModuleType.LocalPlaylist,
                $"【AiBeautify】GetPage hit pl={playListUuid} page={pageUuid} status={dto.BeautifyStatus}");
            return dto;
        }

        public bool TryPeekCached(string playListUuid, string pageUuid, out AiBeautifyPageDto page)
        {
            return _cache.TryPeek(playListUuid, pageUuid, out page);
        }

        public void PrefetchIntoCache(string playListUuid, string pageUuid)
        {
            _ = GetPage(playListUuid, pageUuid);
        }

        public bool HasLockingPages(string playListUuid)
        {
            // Returns true at the first row whose status is busy or Failed. Succeeded and any
            // other status do not lock, and a play list with no rows gives false.
            foreach (var entity in _repo.ListByPlayList(playListUuid))
            {
                if (entity.BeautifyStatus is BeautifyStatus.Pending
                    or BeautifyStatus.Submitting
                    or BeautifyStatus.Processing
                    or BeautifyStatus.Downloading
                    or BeautifyStatus.Failed)
                {
                    NLogHelper.LogDebug(LogModuleType.LocalPlaylist,
                        $"【AiBeautify】HasLockingPages true (busy/fail) pl={playListUuid} page={entity.PageUuid} " +
                        $"kind={entity.Kind} status={entity.BeautifyStatus}");
                    return true;
                }
            }

            return false;
        }

        public IReadOnlyList<AiBeautifySubmitNode> LoadSubmitNodesFromLayers(string playListUuid, string pageUuid)
        {
            var nodes = AiBeautifyLayerSubmitBuilder.LoadNodes(playListUuid, pageUuid, _assets);
            NLogHelper.LogInfo(LogModuleType.LocalPlaylist,
                $"【AiBeautify】LoadSubmitNodesFromLayers pl={playListUuid} page={pageUuid} count={nodes.Count}");
            return nodes;
        }

        private static AiBeautifyPageDto ToDto(AiBeautifyPageEntity entity)
        {
            // Uses the cache's mapping, so DTOs built here and DTOs stored in the cache carry the
            // same six fields.
            return AiBeautifyPageMemoryCache.FromEntity(entity);
        }
    }
}
