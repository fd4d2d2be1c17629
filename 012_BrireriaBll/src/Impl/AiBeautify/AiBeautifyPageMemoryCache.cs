/*
 * Keeps an in-process, lock-guarded map from keys built by AiBeautifyPageKey.Make to page DTOs,
 * where a null value records that a lookup found no row. Put and PutMiss write entries, Remove and
 * RemoveByPlayList evict them, and TryPeek reads without touching storage. FromEntity copies a
 * repository entity into the DTO shape stored here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brireria.Bll.Interface.AiBeautify;
using Brireria.Core.AiBeautify.Model;
using Brireria.Core.AiBeautify.Repository;

namespace Brireria.Bll.Impl.AiBeautify
{
    public sealed class AiBeautifyPageMemoryCache
    {
        /// <summary>
        /// Every read and write of _map happens under this lock, so one cache instance can be
        /// shared across threads.
        /// </summary>
        private readonly object _gate = new();
        private readonly Dictionary<string, AiBeautifyPageDto> _map =
            new(StringComparer.Ordinal);

        public bool TryPeek(string playListUuid, string pageUuid, out AiBeautifyPageDto dto)
        {
            var key = AiBeautifyPageKey.Make(playListUuid, pageUuid);
            lock (_gate)
            {
                // A key stored by PutMiss holds null, so this returns true with a null dto: true
                // means the key has been recorded, not that a page exists.
                if (_map.TryGetValue(key, out dto!))
                    return true;
            }
            dto = null!;
            return false;
        }

        public void Put(AiBeautifyPageDto dto)
        {
            ArgumentNullException.ThrowIfNull(dto);
            var key = AiBeautifyPageKey.Make(dto.PlayListUuid, dto.PageUuid);
            lock (_gate)
                _map[key] = dto;
        }

        public void PutMiss(string playListUuid, string pageUuid)
        {
            var key = AiBeautifyPageKey.Make(playListUuid, pageUuid);
            lock (_gate)
                _map[key] = null!;
        }

        public void Remove(string playListUuid, string pageUuid)
        {
            var key = AiBeautifyPageKey.Make(playListUuid, pageUuid);
            lock (_gate)
                _map.Remove(key);
        }

        /// <summary>节目级缓存失效。</summary>
        public void RemoveByPlayList(string playListUuid)
        {
            if (string.IsNullOrWhiteSpace(playListUuid)) return;
            lock (_gate)
            {
                // Keys are matched on the play list id followed by an underscore, so evicting play
                // list "a" leaves keys of play list "ab" in place.
                var prefix = playListUuid + "_";
                // The matching keys are copied to a list first because removing from a Dictionary
                // while enumerating its Keys throws.
                var keys = _map.Keys.Where(k => k.StartsWith(prefix, StringComparison.Ordinal)).ToList();
                foreach (var k in keys)
                    _map.Remove(k);
            }
        }

        public static AiBeautifyPageDto FromEntity(AiBeautifyPageEntity entity)
        {
            return new AiBeautifyPageDto
            {
                PlayListUuid = entity.PlayListUuid,
                PageUuid = entity.PageUuid,
                BeautifyStatus = entity.BeautifyStatus,
                CanRevertToOriginal = entity.CanRevertToOriginal,
                TaskId = entity.TaskId,
                PageImageMd5 = entity.PageImageMd5
            };
        }
    }
}
