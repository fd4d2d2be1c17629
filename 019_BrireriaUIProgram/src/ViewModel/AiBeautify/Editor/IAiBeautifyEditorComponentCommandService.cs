/*
 * Contract used by the component panels to insert an image or a text component into the HTML
 * editor at a chosen placement. Each call is asynchronous, can be cancelled, and reports an
 * HtmlEditorCommandResult.
 */
using Brireria.UI.Program.AiBeautify.Editor;

namespace Brireria.UI.Program.ViewModel.AiBeautify.Editor;

/// <summary>组件面板（媒体 / 文本）向 HTML 编辑器新增元素。</summary>
public interface IAiBeautifyEditorComponentCommandService
{
    Task<HtmlEditorCommandResult> AddImageAsync(
        UI.Program.Models.WidgetMediaStore image,
        HtmlEditorPlacement placement,
        CancellationToken cancellationToken);

    Task<HtmlEditorCommandResult> AddTextAsync(
        AiBeautifyTextComponent text,
        HtmlEditorPlacement placement,
        CancellationToken cancellationToken);
}
