/*
 * Scans a scene before AI beautify and plans widget deletions without changing anything. Widgets
 * of unsupported types are collected by uuid. Supported PICTURE widgets are grouped per container,
 * and when their total exceeds 14 the surplus is chosen for removal spread across groups.
 * ApplyDeletes then carries out the plan through caller-supplied delegates: unsupported widgets
 * first, then overflow pictures, then empty containers, then a save. MediaFilterResult carries
 * both uuid lists and their flags.
 */
using Brireria.Base.Log;
using Brireria.Core.Program.Model.Data;

namespace Brireria.UI.Program.AiBeautify;

/// <summary>
/// 进入/恢复 AI 美化前的媒体过滤：图片最多保留 14 张，超出按图层顺序确定性删除；不支持的组件全部删除。
/// </summary>
public sealed class AiBeautifyMediaFilter
{
    public MediaFilterResult Scan(SceneData scene)
    {
        var unsupported = new List<string>();
        var pictureGroups = new List<List<WidgetData>>();
        // A null scene, page or container list yields an empty result instead of throwing.
        if (scene?.Page?.WidgetContainers == null)
        {
            return new MediaFilterResult
            {
                HasUnsupported = false,
                UnsupportedWidgetIds = unsupported,
                HasOverflowImages = false,
                OverflowImageWidgetIds = new List<string>()
            };
        }

        foreach (var container in scene.Page.WidgetContainers)
        {
            var children = container?.Contents?.Widgets;
            // Containers without a widget list, and null widgets, are skipped.
            if (children == null)
                continue;
            var containerPictures = new List<WidgetData>();
            foreach (var child in children)
            {
                if (child == null)
                    continue;
                // The support check comes first, so an unsupported widget is never counted as a
                // picture.
                if (!AiBeautifyWidgetSupport.IsSupported(child.Type))
                {
                    unsupported.Add(child.Uuid.ToString());
                    continue;
                }

                if (string.Equals(child.Type, "PICTURE", StringComparison.OrdinalIgnoreCase))
                    containerPictures.Add(child);
            }

            // Only containers holding pictures form a group, kept in container order.
            if (containerPictures.Count > 0)
                pictureGroups.Add(containerPictures);
        }

        var overflowImages = new List<string>();
        CollectOverflowImageIds(pictureGroups, overflowImages);

        return new MediaFilterResult
        {
            HasUnsupported = unsupported.Count > 0,
            UnsupportedWidgetIds = unsupported,
            HasOverflowImages = overflowImages.Count > 0,
            OverflowImageWidgetIds = overflowImages
        };
    }

    private static void CollectOverflowImageIds(
        IReadOnlyList<List<WidgetData>> pictureGroups,
        List<string> overflowImageIds)
    {
        var total = pictureGroups.Sum(g => g.Count);
        var maxKeep = 14;
        var excess = total - maxKeep;
        if (excess <= 0)
            return;

        NLogHelper.LogInfo(
            LogModuleType.Register,
            $"【AiBeautify】MediaFilter images overflow total={total} max={maxKeep} excess={excess}");

        var removalCursors = new List<(List<WidgetData> Group, int Removed)>();
        foreach (var group in pictureGroups)
            removalCursors.Add((group, 0));

        // Each pass takes the first not-yet-removed picture from each group, visiting groups with
        // the most remaining pictures first, until the excess is gone. For example, groups of 9, 5
        // and 2 give a total of 16 and an excess of 2, so the first picture of the 9-group and of
        // the 5-group are removed and the 2-group is untouched. Ties keep container order because
        // OrderByDescending is stable.
        while (excess > 0 && removalCursors.Count > 0)
        {
            foreach (var (group, removed) in removalCursors.OrderByDescending(c => c.Group.Count - c.Removed))
            {
                if (excess <= 0)
                    break;
                // An exhausted group is skipped.
                if (removed >= group.Count)
                    continue;
                // Pictures are taken from the front of each group, that is, the earliest ones in
                // widget order.
                overflowImageIds.Add(group[removed].Uuid.ToString());
                // The cursors are value tuples, so the updated count must be written back by
                // index. The group is found by reference.
                var idx = removalCursors.FindIndex(c => ReferenceEquals(c.Group, group));
                removalCursors[idx] = (group, removed + 1);
                excess--;
            }

            // This stops the loop when every group is exhausted.
            if (removalCursors.All(c => c.Removed >= c.Group.Count))
                break;
        }
    }

    public void ApplyDeletes(
        SceneData scene,
        MediaFilterResult result,
        Action<string> deleteWidgetById,
        Action deleteEmptyContainers,
        Action saveData)
    {
        ArgumentNullException.ThrowIfNull(result);
        ArgumentNullException.ThrowIfNull(deleteWidgetById);
        ArgumentNullException.ThrowIfNull(deleteEmptyContainers);
        ArgumentNullException.ThrowIfNull(saveData);

        // The ids are copied before the delete callbacks run. Blank ids are skipped.
        foreach (var id in result.UnsupportedWidgetIds.ToList())
        {
            if (!string.IsNullOrWhiteSpace(id))
                deleteWidgetById(id);
        }

        foreach (var id in result.OverflowImageWidgetIds.ToList())
        {
            if (!string.IsNullOrWhiteSpace(id))
                deleteWidgetById(id);
        }

        // Empty containers are removed after all widget deletions and before saving, so the saved
        // data holds no containers emptied by this filter.
        deleteEmptyContainers();
        saveData();
        NLogHelper.LogInfo(
            LogModuleType.Register,
            $"【AiBeautify】MediaFilter ApplyDeletes unsupported={result.UnsupportedWidgetIds.Count} overflowImages={result.OverflowImageWidgetIds.Count}");
    }
}

/// <summary>
/// Scan result with init-only properties. Both lists default to empty arrays, never null.
/// </summary>
public sealed class MediaFilterResult
{
    public bool HasUnsupported { get; init; }

    public IReadOnlyList<string> UnsupportedWidgetIds { get; init; } = Array.Empty<string>();

    public bool HasOverflowImages { get; init; }

    /// <summary>已确定待删的超额图片 Widget Uuid（保留 14 张，其余已加入此列表）。</summary>
    public IReadOnlyList<string> OverflowImageWidgetIds { get; init; } = Array.Empty<string>();
}
