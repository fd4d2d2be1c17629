using System.IO;
using Brireria.Bll.Interface.AiBeautify;
using Brireria.Core.AiBeautify.Model;

namespace Brireria.UI.Program.AiBeautify;

/// <summary>图层列表 → 云端提交节点；禁止 HTML 解析回退。</summary>
internal static class AiBeautifyLayerNodeBuilder
{
    public static IReadOnlyList<AiBeautifySubmitNode> BuildNodes(
        IReadOnlyList<AiBeautifyLayer> layers)
    {
        var nodes = new List<AiBeautifySubmitNode>();
        foreach (var layer in layers)
        {
            if (string.Equals(layer.Type, "image", StringComparison.OrdinalIgnoreCase))
            {
                var src = layer.Src;
                // A blank source aborts the whole build and discards the nodes already collected,
                // so callers must treat an empty result as failure and not as "no layers".
                if (string.IsNullOrWhiteSpace(src))
                    return Array.Empty<AiBeautifySubmitNode>();

                if (src.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                    || src.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                {
                    nodes.Add(new AiBeautifySubmitNode
                    {
                        Kind = "image",
                        CloudUrl = src,
                        X = layer.Left,
                        Y = layer.Top,
                        Width = layer.Width,
                        Height = layer.Height
                    });
                }
                else
                {
                    // File.Exists resolves a relative path against the current working directory.
                    // A missing file empties the result just as a blank source does.
                    if (!File.Exists(src))
                        return Array.Empty<AiBeautifySubmitNode>();
                    nodes.Add(new AiBeautifySubmitNode
                    {
                        Kind = "image",
                        LocalPath = src,
                        X = layer.Left,
                        Y = layer.Top,
                        Width = layer.Width,
                        Height = layer.Height
                    });
                }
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
        // Nodes keep the input layer order. Empty input, or input with only unknown types, also
        // yields an empty list.
        return nodes;
    }
}
