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
            if (!File.Exists(path))
                return Array.Empty<AiBeautifySubmitNode>();

            var layers = JsonSerializer.Deserialize<List<AiBeautifyLayer>>(File.ReadAllText(path)) ?? new List<AiBeautifyLayer>();
            var nodes = new List<AiBeautifySubmitNode>();
            foreach (var layer in layers)
            {
                if (string.Equals(layer.Type, "image", StringComparison.OrdinalIgnoreCase))
                {
                    var remote = layer.Src != null
                                 && (layer.Src.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                                     || layer.Src.StartsWith("https://", StringComparison.OrdinalIgnoreCase));
                    nodes.Add(new AiBeautifySubmitNode
                    {
                        Kind = "image",
                        CloudUrl = remote ? layer.Src : null,
                        LocalPath = remote ? null : layer.Src,
                        X = layer.Left,
                        Y = layer.Top,
                        Width = layer.Width,
                        Height = layer.Height
                    });
                }
                else if (string.Equals(layer.Type, "text", StringComparison.OrdinalIgnoreCase))
                {
                    nodes.Add(new AiBeautifySubmitNode
                    {
                        Kind = "text",
                        Text = layer.Text ?? string.Empty,
                        FontFamily = layer.Font,
                        FontSize = layer.FontSize,
                        X = layer.Left,
                        Y = layer.Top,
                        Width = layer.Width,
                        Height = layer.Height
                    });
                }
            }

            return nodes;
        }
    }
}
