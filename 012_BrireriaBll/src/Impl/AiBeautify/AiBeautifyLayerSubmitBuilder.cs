/*
 * Reads a page's layers.json from the asset store and turns the layer list into submit nodes
 * through AiBeautifyLayerNodeBuilder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using Brireria.Bll.Interface.AiBeautify;
using Brireria.Core.AiBeautify.Asset;
using Brireria.Core.AiBeautify.Model;

namespace Brireria.Bll.Impl.AiBeautify
{
    /// <summary>
    /// 已美化页的 layers.json → 再次美化的提交节点（图片 http(s) 走 CloudUrl，否则为本地路径待上传）。
    /// </summary>
    internal static class AiBeautifyLayerSubmitBuilder
    {
        public static IReadOnlyList<AiBeautifySubmitNode> LoadNodes(string playListUuid, string pageUuid, AiBeautifyAssetStore assets)
        {
            var path = assets.LayersJsonPath(playListUuid, pageUuid);
            // A page with no layers.json yields an empty list rather than an error.
            if (!File.Exists(path))
                return Array.Empty<AiBeautifySubmitNode>();

            // JSON null becomes an empty list; malformed JSON throws JsonException to the caller.
            var layers = JsonSerializer.Deserialize<List<AiBeautifyLayer>>(File.ReadAllText(path)) ?? new List<AiBeautifyLayer>();
            return Brireria.UI.Program.AiBeautify.AiBeautifyLayerNodeBuilder.BuildNodes(layers);
        }
    }
}
