/*
 * Builds one SceneData from a Polotno page. It settles the duration and name, then creates a scene
 * with a new page. Each top-level element goes to an ElementConverter in order, and only elements
 * that produce a container receive the next z-order. Afterwards the converter's skipped types and
 * warnings are merged into this builder's lists, with pipeline warnings added only when resources
 * were downloaded. Layouts are normalized to the output size last. Warnings and
 * SkippedElementTypes keep accumulating across calls on the same instance.
 */
using Brireria.Core.Program.Model.Data;
using Brireria.Core.Program.Models.JsonModel;
using Brireria.Core.Program.PolotnoImport.Font;
using Brireria.Core.Program.PolotnoImport.Media;
using Brireria.Core.Program.PolotnoImport.Model;

namespace Brireria.Core.Program.PolotnoImport;

internal sealed class ScenePageBuilder
{
    public List<string> Warnings { get; } = new();

    public List<string> SkippedElementTypes { get; } = new();

    /// <summary>
    /// 由 Polotno 页构建单场景 <see cref="SceneData"/>。
    /// </summary>
    public async Task<SceneData> BuildAsync(
        PolotnoPageDto page,
        PolotnoTransformContext ctx,
        Font.FontPipeline fonts,
        Media.MediaPipeline media,
        bool downloadResources,
        PolotnoJsonToSceneOptions? options,
        CancellationToken ct)
    {
        // An explicit DurationMs option overrides the page duration. Otherwise the page value is
        // rounded, for example 5000.4 becomes 5000.
        var durationMs = options?.DurationMs ?? (long)Math.Round(page.Duration);
        if (durationMs < 0)
            durationMs = 0;
        // An empty page with no duration gets 10000 ms. A page with elements and zero duration
        // keeps 0.
        if (durationMs == 0 && page.Children.Count == 0)
            durationMs = 10000;

        var sceneName = string.IsNullOrWhiteSpace(options?.SceneName) ? string.Empty : options!.SceneName!;

        var scene = new SceneData
        {
            Uuid = Guid.NewGuid(),
            Name = sceneName,
            RepeatCount = 1,
            Rules = "TIMES",
            Duration = durationMs,
            PolotnoDesignWidth = Math.Max(1, (int)Math.Round(ctx.StoreWidth)),
            PolotnoDesignHeight = Math.Max(1, (int)Math.Round(ctx.StoreHeight)),
            Page = new PageData
            {
                Uuid = Guid.NewGuid(),
                Name = sceneName,
                WidgetContainers = new System.Collections.ObjectModel.ObservableCollection<WidgetContainerData>(),
                Widgets = new System.Collections.ObjectModel.ObservableCollection<WidgetData>()
            }
        };

        // Null pipelines are replaced with fresh ones so the converter always gets working
        // instances.
        var fontPipe = fonts ?? new Font.FontPipeline();
        var mediaPipe = media ?? new Media.MediaPipeline();
        var converter = new Builders.ElementConverter(fontPipe, mediaPipe, ctx, durationMs, downloadResources);

        // z starts at 1 and advances only when a container is added, so elements that are not
        // converted leave no gaps in the order.
        var z = 1;
        foreach (var el in page.Children)
        {
            ct.ThrowIfCancellationRequested();
            var container = await converter.TryConvertAsync(
                    el,
                    z,
                    ct)
                .ConfigureAwait(false);
            if (container != null)
            {
                scene.Page.WidgetContainers.Add(container);
                z++;
            }
        }

        foreach (var t in converter.SkippedTypes)
        {
            // Skipped types are deduplicated ignoring case, including against types recorded by
            // earlier calls.
            if (!SkippedElementTypes.Contains(t, StringComparer.OrdinalIgnoreCase))
                SkippedElementTypes.Add(t);
        }

        Warnings.AddRange(converter.Warnings);
        if (downloadResources)
        {
            Warnings.AddRange(fontPipe.Warnings);
            Warnings.AddRange(mediaPipe.Warnings);
        }

        // Normalization runs after all containers are added, so it sees the complete page.
        PolotnoSceneLayoutNormalizer.Normalize(scene, ctx.OutputWidth, ctx.OutputHeight);
        return scene;
    }
}
