/*
 * Adapts component-panel requests to the editor coordinator. An image entry is unpacked into its
 * file path, name, width and height, and a text component into its text, font family, size and
 * color. Placement and cancellation token pass through unchanged, and the coordinator's task is
 * returned as is.
 */
using Brireria.UI.Program.AiBeautify.Editor;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Brireria.UI.Program.ViewModel.AiBeautify.Editor;

/// <summary>素材列表命令到编辑器协调器命令的适配器。</summary>
public sealed class AiBeautifyEditorComponentCommandService : IAiBeautifyEditorComponentCommandService
{
    private readonly AiBeautifyEditorCoordinator _coordinator;

    /// <summary>初始化编辑器组件命令服务。</summary>
    /// <param name="coordinator">拥有 HTML 写入序列的协调器。</param>
    public AiBeautifyEditorComponentCommandService(AiBeautifyEditorCoordinator coordinator)
    {
        _coordinator = coordinator ?? throw new ArgumentNullException(nameof(coordinator));
    }

    /// <inheritdoc />
    public Task<HtmlEditorCommandResult> AddImageAsync(
        UI.Program.Models.WidgetMediaStore image,
        HtmlEditorPlacement placement,
        CancellationToken cancellationToken)
    {
        // A null argument throws here, before anything reaches the coordinator.
        ArgumentNullException.ThrowIfNull(image);
        return _coordinator.AddImageAsync(
            image.FilePath,
            image.FileName,
            image.Width,
            image.Height,
            placement,
            cancellationToken);
    }

    /// <inheritdoc />
    public Task<HtmlEditorCommandResult> AddTextAsync(
        AiBeautifyTextComponent text,
        HtmlEditorPlacement placement,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(text);
        return _coordinator.AddTextAsync(
            text.Text,
            text.FontFamily,
            text.FontSize,
            text.TextColor,
            placement,
            cancellationToken);
    }
}
