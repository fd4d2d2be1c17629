/*
 * Turns AI-beautified pages into full-page pictures before playback by rewriting play list JSON.
 * For each scene whose page record is Succeeded, EnsurePageImageMd5 finds the stored page image by
 * its md5. Failing that, it captures a PNG through a callback, stores it through the upsert
 * delegate and reads the md5 back. AiBeautifyPagePictureBuilder then rewrites the scene. A static
 * semaphore lets only one capture run at a time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Newtonsoft.Json;
using brireria.Core.Device;
using brireria.Core.Device.Model.Device;
using Brireria.Base.Log;
using Brireria.Base.Utils.Models;
using Brireria.Bll.Interface.AiBeautify;
using Brireria.Core.Program;
using Brireria.Core.Program.Model.Data;
using Brireria.Core.AiBeautify.Asset;
using Brireria.Core.AiBeautify.Model;

namespace Brireria.Bll.Impl.AiBeautify
{
    //播放前将DB美化后的页面转为全页图片（替换 scene.Page 的控件）
    public class AiBeautifyRasterizer
    {
        private readonly Func<string, string, AiBeautifyPageDto?> _getPage;
        private readonly Func<string, string, string, bool> _upsertPageImage;
        private readonly Func<string, string> _resolvePageImagePath;
        /// <summary>
        /// This callback is optional; without it, a Succeeded page with no usable stored image
        /// makes rasterizing throw.
        /// </summary>
        private readonly Func<string, string, CancellationToken, string?>? _capturePngPath;

        /// <summary>
        /// The semaphore is static, so the one-at-a-time capture rule spans every instance, not
        /// just this one.
        /// </summary>
        private static readonly SemaphoreSlim CaptureGate = new(1, 1);

        /// <summary>静态单例路径（运行时 Rasterize）。</summary>
        public AiBeautifyRasterizer(Func<string, string, CancellationToken, string?>? capturePngPath = null)
        {
            // If PageQuery or PageCommand has not been set yet, the null-conditional calls make
            // every page look absent and every upsert report false, instead of throwing.
            _getPage = (pl, page) => AiBeautifyServices.PageQuery?.GetPage(pl, page);
            _upsertPageImage = (pl, page, png) =>
                AiBeautifyServices.PageCommand?.UpsertPageImage(pl, page, png) ?? false;
            var assetStore = new AiBeautifyAssetStore(null);
            _resolvePageImagePath = md5 => assetStore.PageImagePath(md5);
            _capturePngPath = capturePngPath;
        }

        /// <summary>注入依赖的构造。</summary>
        public AiBeautifyRasterizer(
            Func<string, string, AiBeautifyPageDto?> getPage,
            Func<string, string, string, bool> upsertPageImage,
            Func<string, string> resolvePageImagePath,
            Func<string, string, CancellationToken, string?>? capturePngPath = null)
        {
            _getPage = getPage ?? throw new ArgumentNullException(nameof(getPage));
            _upsertPageImage = upsertPageImage ?? throw new ArgumentNullException(nameof(upsertPageImage));
            _resolvePageImagePath = resolvePageImagePath ?? throw new ArgumentNullException(nameof(resolvePageImagePath));
            _capturePngPath = capturePngPath;
        }

        public string RasterizePlayListJson(string playListJson, CancellationToken cancellationToken)
        {
            // Blank input, JSON that yields no play list, and a play list without a Uuid or
            // SceneItems are all returned as given.
            if (string.IsNullOrWhiteSpace(playListJson))
                return playListJson;

            var playList = JsonConvert.DeserializeObject<PlayListData>(playListJson);
            if (playList is null || string.IsNullOrWhiteSpace(playList.Uuid) || playList.SceneItems == null)
                return playListJson;

            var changed = false;
            foreach (var scene in playList.SceneItems)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (scene?.Page == null)
                    continue;

                var pageUuid = scene.Uuid.ToString();
                var page = _getPage(playList.Uuid, pageUuid);
                // Only pages whose stored status is Succeeded are replaced; a missing record or
                // any other status leaves the scene as it was.
                if (page == null || page.BeautifyStatus != BeautifyStatus.Succeeded)
                    continue;

                // Any exception from here or from the builder propagates, so one unusable page
                // aborts the whole play list rather than producing a partial result.
                var md5 = EnsurePageImageMd5(playList.Uuid, pageUuid, page.PageImageMd5, cancellationToken);
                ReplaceSceneWithFullPagePicture(playList, scene, md5);
                changed = true;
            }

            // The original string is returned when nothing changed, so unchanged play lists keep
            // their exact text.
            return changed
                ? JsonConvert.SerializeObject(playList)
                : playListJson;
        }

        public (string scheduleJson, IReadOnlyList<PlayListData> playLists) RasterizeScheduleWithOverrides(
            string scheduleJson, string deviceSn, CancellationToken cancellationToken)
        {
            var model = JsonConvert.DeserializeObject<ScheduleData>(scheduleJson)
                ?? throw new InvalidOperationException("排期 JSON 反序列化失败。");

            DeviceManager.Instance.QueryDeviceModelsBySn(deviceSn, out DeviceModel? deviceModel);
            if (!NormalSingleton<ScheduleListManager>.Instance.GetPlaylistByScheduleModel(model, deviceModel, out var playLists)
                || playLists == null
                || playLists.Count == 0)
            {
                // When no play lists resolve, the result carries an empty list. The schedule JSON
                // itself comes back unchanged on every path.
                return (scheduleJson, Array.Empty<PlayListData>());
            }

            var rasterized = new List<PlayListData>(playLists.Count);
            foreach (var playlist in playLists)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Each play list makes a serialize/deserialize round trip, so the returned objects
                // are fresh copies and the objects from ScheduleListManager are not modified.
                var playlistJson = JsonConvert.SerializeObject(playlist);
                var rasterizedPlaylist = JsonConvert.DeserializeObject<PlayListData>(RasterizePlayListJson(playlistJson, cancellationToken))
                    ?? throw new InvalidOperationException("节目 Rasterize 反序列化失败 pl=" + playlist.Uuid);
                rasterized.Add(rasterizedPlaylist);
            }

            return (scheduleJson, rasterized);
        }

        public string RasterizeScheduleJson(string scheduleJson, CancellationToken cancellationToken)
        {
            return scheduleJson;
        }

        private string EnsurePageImageMd5(
            string playListUuid,
            string pageUuid,
            string? existingMd5,
            CancellationToken cancellationToken)
        {
            // The path is resolved from the md5 as stored, but the returned value is trimmed and
            // lowercased; for example, " AB12 " becomes "ab12".
            if (!string.IsNullOrWhiteSpace(existingMd5)
                && File.Exists(_resolvePageImagePath(existingMd5)))
            {
                return existingMd5.Trim().ToLowerInvariant();
            }

            if (_capturePngPath == null)
            {
                throw new InvalidOperationException(
                    "【AiBeautify】Rasterize 缺 PageImageMd5 且无 Capture 回调 pl=" + playListUuid + " page=" + pageUuid);
            }

            // Wait sits outside the try, so a cancelled wait, which never took the gate, does not
            // call Release.
            CaptureGate.Wait(cancellationToken);
            try
            {
                cancellationToken.ThrowIfCancellationRequested();
                var tempPng = _capturePngPath(playListUuid, pageUuid, cancellationToken);
                if (string.IsNullOrWhiteSpace(tempPng) || !File.Exists(tempPng))
                {
                    throw new InvalidOperationException(
                        "【AiBeautify】Capture 未产出 PNG pl=" + playListUuid + " page=" + pageUuid);
                }

                // The md5 is not computed here; it is read back from the page record after the
                // upsert succeeds.
                if (!_upsertPageImage(playListUuid, pageUuid, tempPng))
                {
                    throw new InvalidOperationException(
                        "【AiBeautify】UpsertPageImage 失败 pl=" + playListUuid + " page=" + pageUuid);
                }

                var page = _getPage(playListUuid, pageUuid);
                if (string.IsNullOrWhiteSpace(page?.PageImageMd5))
                {
                    throw new InvalidOperationException(
                        "【AiBeautify】Upsert 后仍无 PageImageMd5 pl=" + playListUuid + " page=" + pageUuid);
                }

                return page.PageImageMd5.Trim().ToLowerInvariant();
            }
            finally
            {
                // The gate is released on every exit, including the throws above, so a failed
                // capture does not block later ones.
                CaptureGate.Release();
            }
        }

        private void ReplaceSceneWithFullPagePicture(PlayListData playList, SceneData scene, string md5LowerHex)
        {
            // If the resolved file is missing, the builder throws FileNotFoundException before the
            // scene is changed.
            var imageAbs = _resolvePageImagePath(md5LowerHex);
            AiBeautifyPagePictureBuilder.Replace(playList, scene, md5LowerHex, imageAbs, "AiBeautify Rasterize");
        }
    }
}
