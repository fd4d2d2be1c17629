/*
 * Three async document steps, each keyed by a page context: prepare a show document and return a
 * string, commit an exported HTML file, and delete the listed session files.
 */
namespace Brireria.UI.Program.AiBeautify.Editor;

/// <summary>编辑器页面文档：运行副本、导出提交与会话临时文件清理。</summary>
public interface IAiBeautifyEditorDocumentService
{
    Task<string> PrepareShowDocumentAsync(HtmlEditorPageContext context, CancellationToken cancellationToken);

    Task CommitExportAsync(HtmlEditorPageContext context, string exportedHtmlPath, CancellationToken cancellationToken);

    Task DeleteSessionArtifactsAsync(HtmlEditorPageContext context, IEnumerable<string> artifactPaths, CancellationToken cancellationToken);
}
