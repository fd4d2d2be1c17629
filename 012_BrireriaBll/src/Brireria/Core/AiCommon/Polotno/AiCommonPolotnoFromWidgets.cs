using System.Text.Json.Nodes;

namespace Brireria.Core.AiCommon.Polotno;

/// <summary>
/// 节点列表 → 单页 polotno store JSON（width/height/fonts/pages[0].children）。
/// </summary>
public static class AiCommonPolotnoFromWidgets
{
    /// <summary>画布宽高须为正数，否则抛 <see cref="ArgumentOutOfRangeException"/>。</summary>
    public static string BuildJson(IReadOnlyList<AiCommonPolotnoNode> nodes, int canvasWidth, int canvasHeight)
    {
        ArgumentNullException.ThrowIfNull(nodes);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(canvasWidth);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(canvasHeight);

        var children = new JsonArray();
        for (var i = 0; i < nodes.Count; i++)
        {
            var node = nodes[i];
            var element = new JsonObject
            {
                ["id"] = "node-" + (i + 1),
                ["type"] = node.Type,
                ["x"] = node.X,
                ["y"] = node.Y,
                ["width"] = node.Width,
                ["height"] = node.Height,
            };
            if (node.Type == AiCommonPolotnoNodeTypes.Text)
            {
                element["text"] = node.Text ?? string.Empty;
                element["fontFamily"] = node.FontFamily;
                element["fontSize"] = node.FontSize;
            }
            else
            {
                element["src"] = node.Src;
            }

            children.Add(element);
        }

        var store = new JsonObject
        {
            ["width"] = canvasWidth,
            ["height"] = canvasHeight,
            ["fonts"] = new JsonArray(),
            ["pages"] = new JsonArray(new JsonObject { ["id"] = "page-1", ["children"] = children }),
        };
        return store.ToJsonString();
    }
}
