/*
 * Builds an editor runtime copy (index_show.html) from a page's index.html by injecting two
 * embedded scripts, and turns an exported HTML file back into index.html with those runtime nodes
 * stripped. Each public method first resolves its paths through ValidateContext, which requires
 * every file to sit strictly inside the page directory and the two index files to carry fixed
 * names. Parsing and serialization use AngleSharp on a pool thread, and every write goes through
 * AtomicWriteAsync, a temp file followed by a replacing move. CommitExportAsync ends by calling
 * PrepareShowDocumentAsync, so the runtime copy is rebuilt from the newly committed source.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using AngleSharp;
using AngleSharp.Dom;
using AngleSharp.Html;
using AngleSharp.Html.Dom;
using AngleSharp.Html.Parser;
using Brireria.Base.Log;
using Brireria.Core.AiBeautify.Asset;

namespace Brireria.UI.Program.AiBeautify.Editor;

/// <summary>
/// Reads one page's source HTML, creates an editor runtime copy, and writes
/// exported HTML atomically. Callers provide the editor page context and must
/// keep working files inside that page directory.
/// </summary>
public sealed class AiBeautifyEditorDocumentService : IAiBeautifyEditorDocumentService
{
    /// <summary>
    /// Manifest resource names; if the embedded file's namespace or name changes,
    /// ReadEmbeddedResource throws when the public constructor runs.
    /// </summary>
    private const string EditorResourceName = "Brireria.UI.Program.AiBeautify.Editor.editor_lite.js";
    private const string AdapterResourceName = "Brireria.UI.Program.AiBeautify.Editor.cef_host_adapter.js";
    private const string EditorScriptId = "ai-beautify-editor-lite";
    private const string AdapterScriptId = "ai-beautify-cef-host-adapter";
    /// <summary>
    /// Passing false means written files get no byte order mark at the start.
    /// </summary>
    private static readonly UTF8Encoding Utf8WithoutBom = new(false);
    private readonly string _editorScript;
    private readonly string _adapterScript;

    /// <summary>
    /// Loads both scripts from this assembly's manifest resources, so a missing resource fails
    /// construction rather than a later call.
    /// </summary>
    public AiBeautifyEditorDocumentService()
        : this(
            ReadEmbeddedResource(EditorResourceName),
            ReadEmbeddedResource(AdapterResourceName))
    {
    }

    /// <summary>
    /// Accepts script text directly; blank or whitespace-only text is rejected here, so later
    /// injection never inserts an empty script.
    /// </summary>
    internal AiBeautifyEditorDocumentService(string editorScript, string adapterScript)
    {
        _editorScript = RequiredScript(editorScript, nameof(editorScript));
        _adapterScript = RequiredScript(adapterScript, nameof(adapterScript));
    }
    /// <summary>
    /// Reads index.html, builds the runtime copy off the calling thread, writes it atomically and
    /// returns the full path of index_show.html; throws FileNotFoundException when index.html is
    /// absent.
    /// </summary>
    public async Task<string> PrepareShowDocumentAsync(
        HtmlEditorPageContext context,
        CancellationToken cancellationToken)
    {
        var paths = ValidateContext(context);
        cancellationToken.ThrowIfCancellationRequested();
        if (!File.Exists(paths.IndexHtmlPath))
        {
            throw new FileNotFoundException("AI 美化页面缺少 index.html。", paths.IndexHtmlPath);
        }

        NLogHelper.LogInfo(
            LogModuleType.Presentation,
            $"【AiBeautify】【HtmlEditor】开始生成运行副本 pl={context.PlayListUuid} page={context.PageUuid}");
        var source = await File.ReadAllTextAsync(paths.IndexHtmlPath, cancellationToken)
            .ConfigureAwait(false);
        var showHtml = await Task.Run(() => BuildShowHtml(source, context), cancellationToken)
            .ConfigureAwait(false);
        await AtomicWriteAsync(paths.IndexShowHtmlPath, showHtml, cancellationToken)
            .ConfigureAwait(false);

        NLogHelper.LogInfo(
            LogModuleType.Presentation,
            $"【AiBeautify】【HtmlEditor】运行副本生成完成 pl={context.PlayListUuid} page={context.PageUuid}");
        return paths.IndexShowHtmlPath;
    }

    /// <summary>
    /// Order matters: the cleaned export replaces index.html first, and only then is the runtime
    /// copy regenerated from that new file, so both files reflect the same edit.
    /// </summary>
    public async Task CommitExportAsync(
        HtmlEditorPageContext context,
        string exportedHtmlPath,
        CancellationToken cancellationToken)
    {
        var paths = ValidateContext(context);
        // The exported file must lie inside the page directory, not merely exist somewhere on
        // disk.
        var exportedPath = ValidateChildPath(
            paths.PageDirectory,
            exportedHtmlPath,
            nameof(exportedHtmlPath));
        cancellationToken.ThrowIfCancellationRequested();
        if (!File.Exists(exportedPath))
        {
            throw new FileNotFoundException("CEF 未生成导出 HTML。", exportedPath);
        }

        NLogHelper.LogInfo(
            LogModuleType.Presentation,
            $"【AiBeautify】【HtmlEditor】开始提交导出 HTML pl={context.PlayListUuid} page={context.PageUuid}");
        var exported = await File.ReadAllTextAsync(exportedPath, cancellationToken)
            .ConfigureAwait(false);
        var cleaned = await Task.Run(() => CleanExportHtml(exported), cancellationToken)
            .ConfigureAwait(false);
        await AtomicWriteAsync(paths.IndexHtmlPath, cleaned, cancellationToken).ConfigureAwait(false);
        await PrepareShowDocumentAsync(context, cancellationToken).ConfigureAwait(false);

        NLogHelper.LogInfo(
            LogModuleType.Presentation,
            $"【AiBeautify】【HtmlEditor】导出 HTML 提交完成 pl={context.PlayListUuid} page={context.PageUuid}");
    }

    /// <summary>
    /// Deletes only session files whose name starts with "editor-" (case-insensitive); files that
    /// are already gone are skipped silently.
    /// </summary>
    public Task DeleteSessionArtifactsAsync(
        HtmlEditorPageContext context,
        IEnumerable<string> artifactPaths,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(artifactPaths);
        var paths = ValidateContext(context);
        // ToArray validates every path before the loop starts, so one path outside the page
        // directory throws before anything is deleted; the name check below runs per file, so
        // earlier files may already be deleted when a later one is rejected.
        var normalizedPaths = artifactPaths
            .Select(path => ValidateChildPath(paths.PageDirectory, path, nameof(artifactPaths)))
            .ToArray();
        return Task.Run(() =>
        {
            foreach (var path in normalizedPaths)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (!Path.GetFileName(path).StartsWith("editor-", StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidDataException("拒绝删除非编辑器会话临时文件。");
                }

                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
        }, cancellationToken);
    }

    /// <summary>
    /// Full, normalized paths produced by ValidateContext.
    /// </summary>
    private sealed record ValidatedPaths(
        string PageDirectory,
        string IndexHtmlPath,
        string IndexShowHtmlPath);

    private string BuildShowHtml(string source, HtmlEditorPageContext context)
    {
        var document = ParseDocument(source);
        // Removing earlier injected scripts first keeps repeated runs on the same source from
        // stacking duplicate scripts.
        RemoveRuntimeNodes(document);
        var head = document.Head ?? throw new InvalidDataException("HTML 缺少 head 节点。");
        var body = document.Body ?? throw new InvalidDataException("HTML 缺少 body 节点。");
        AiBeautifyHtmlDocumentProcessor.EnsureBootStyle(document, head);
        body.AppendChild(CreateScript(document, EditorScriptId, "ai-beautify-editor", _editorScript));

        var adapter = CreateScript(document, AdapterScriptId, AdapterScriptId, _adapterScript);
        // Invariant culture keeps the attribute text free of locale-specific separators, whatever
        // culture the process runs under.
        adapter.SetAttribute("data-canvas-width", context.CanvasWidth.ToString(CultureInfo.InvariantCulture));
        adapter.SetAttribute("data-canvas-height", context.CanvasHeight.ToString(CultureInfo.InvariantCulture));
        body.AppendChild(adapter);
        return Serialize(document);
    }

    /// <summary>
    /// Strips injected scripts plus any element marked as editor runtime or selection, and the boot
    /// style tagged "ai-beautify", so index.html keeps only page content.
    /// </summary>
    private static string CleanExportHtml(string source)
    {
        var document = ParseDocument(source);
        RemoveRuntimeNodes(document);
        // ToArray snapshots the matches before removal, so detaching nodes does not disturb the
        // iteration.
        var elements = document.QuerySelectorAll(
            "[data-nv-editor-runtime], [data-nv-editor-selection], style[data-nv-boot-style='ai-beautify']");
        foreach (var element in elements.ToArray())
        {
            element.Remove();
        }

        return Serialize(document);
    }

    private static IDocument ParseDocument(string source)
    {
        // Empty or whitespace-only input is rejected before parsing.
        if (string.IsNullOrWhiteSpace(source))
        {
            throw new InvalidDataException("HTML 内容为空。");
        }

        var parser = new HtmlParser();
        var document = parser.ParseDocument(source);
        if (document.DocumentElement == null || document.Body == null)
        {
            throw new InvalidDataException("HTML 文档结构无效。");
        }

        return document;
    }

    /// <summary>
    /// Matches by both ids and by any script carrying data-nv-runtime, so scripts left by other
    /// runtimes are removed as well.
    /// </summary>
    private static void RemoveRuntimeNodes(IDocument document)
    {
        var nodes = document.QuerySelectorAll(
            $"#{EditorScriptId}, #{AdapterScriptId}, script[data-nv-runtime]");
        foreach (var node in nodes.ToArray())
        {
            node.Remove();
        }
    }

    private static IElement CreateScript(
        IDocument document,
        string id,
        string runtime,
        string source)
    {
        var script = document.CreateElement("script");
        script.Id = id;
        script.SetAttribute("data-nv-runtime", runtime);
        // Escaping "</script" stops the HTML parser from ending the element early inside the
        // script text; in JavaScript string literals "<\/script" reads the same as "</script".
        script.TextContent = source.Replace(
            "</script",
            "<\\/script",
            StringComparison.OrdinalIgnoreCase);
        return script;
    }

    private static string Serialize(IDocument document)
    {
        var root = document.DocumentElement
            ?? throw new InvalidDataException("HTML 文档缺少根节点。");
        // OuterHtml of the root excludes the doctype node, so an HTML5 doctype and a "\n" line
        // feed are always prepended and any original doctype is replaced.
        return "<!DOCTYPE html>\n" + root.OuterHtml;
    }

    /// <summary>
    /// The page directory is made absolute first; both index paths must then lie beneath it, and
    /// their file names must be index.html and index_show.html, compared case-insensitively.
    /// </summary>
    private static ValidatedPaths ValidateContext(HtmlEditorPageContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        var pageDirectory = Path.GetFullPath(RequiredPath(
            context.PageDirectory,
            nameof(context.PageDirectory)));
        var indexHtml = ValidateChildPath(
            pageDirectory,
            context.IndexHtmlPath,
            nameof(context.IndexHtmlPath));
        var indexShow = ValidateChildPath(
            pageDirectory,
            context.IndexShowHtmlPath,
            nameof(context.IndexShowHtmlPath));
        if (!Path.GetFileName(indexHtml).Equals("index.html", StringComparison.OrdinalIgnoreCase)
            || !Path.GetFileName(indexShow).Equals("index_show.html", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("AI 美化编辑器 HTML 文件名不符合约定。");
        }

        return new ValidatedPaths(pageDirectory, indexHtml, indexShow);
    }

    private static string ValidateChildPath(
        string pageDirectory,
        string path,
        string parameterName)
    {
        var fullPath = Path.GetFullPath(RequiredPath(path, parameterName));
        // Appending a separator blocks sibling prefixes: for page directory C:\p the prefix is
        // C:\p\, so C:\pages\a.html fails, and C:\p\..\q\a.html normalizes to C:\q\a.html and
        // fails too; the directory itself never passes.
        var prefix = Path.TrimEndingDirectorySeparator(pageDirectory) + Path.DirectorySeparatorChar;
        // The comparison ignores case, so C:\P\x.html passes for page directory C:\p.
        if (!fullPath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("AI 美化编辑器文件路径超出当前页面目录。");
        }

        return fullPath;
    }

    private static string RequiredPath(string value, string parameterName)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new ArgumentException("路径不能为空。", parameterName);
        }

        return value;
    }

    private static string RequiredScript(string value, string parameterName)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new ArgumentException("编辑器脚本不能为空。", parameterName);
        }

        return value;
    }

    /// <summary>
    /// Decodes as UTF-8 unless a byte order mark says otherwise; throws InvalidOperationException
    /// when the resource is absent.
    /// </summary>
    private static string ReadEmbeddedResource(string resourceName)
    {
        using var stream = typeof(AiBeautifyEditorDocumentService).Assembly
                               .GetManifestResourceStream(resourceName)
                           ?? throw new InvalidOperationException(
                               "缺少 HTML 编辑器程序集资源：" + resourceName);
        using var reader = new StreamReader(stream, Encoding.UTF8, true);
        return reader.ReadToEnd();
    }

    private static async Task AtomicWriteAsync(
        string targetPath,
        string content,
        CancellationToken cancellationToken)
    {
        // Each call gets its own name, for example index.html.writing- followed by 32 hex digits,
        // so concurrent writes never share a temp file.
        var tempPath = targetPath + ".writing-" + Guid.NewGuid().ToString("N");
        try
        {
            await File.WriteAllTextAsync(
                    tempPath,
                    content,
                    Utf8WithoutBom,
                    cancellationToken)
                .ConfigureAwait(false);
            // Checked after the write so a cancellation arriving during the write still leaves the
            // target untouched.
            cancellationToken.ThrowIfCancellationRequested();
            // Overwriting move replaces the target in one step, so readers never see a
            // half-written file.
            File.Move(tempPath, targetPath, true);
        }
        finally
        {
            // The temp file is left behind only when writing, cancellation or the move failed;
            // after a successful move it no longer exists.
            if (File.Exists(tempPath))
            {
                try
                {
                    File.Delete(tempPath);
                }
                catch (Exception cleanupEx)
                {
                    NLogHelper.LogError(
                        LogModuleType.Presentation,
                        "【AiBeautify】【HtmlEditor】清理 HTML 写入临时文件失败",
                        cleanupEx);
                }
            }
        }
    }
}
