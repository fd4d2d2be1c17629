/*
 * Provides test doubles for the editor tests. FakeCefBridge implements IRtPreviewCefBridge. Each
 * call records its name and raises the matching event before returning, so results arrive
 * synchronously within the call. Switch properties make create, command or export fail or go
 * unanswered. EditorPage creates a unique temp page folder containing index.html, together with
 * its context, a document service and a factory for hosts with adjustable timeouts.
 */
using System.Text.Json;
using Brireria.Base.Threading;
using Brireria.UI.Program.AiBeautify.Editor;

namespace Program.Tests.UIProgram.Ai
{
    /// <summary>
    /// Native CEF editor double: records each request and, unless told otherwise, answers it the way
    /// the renderer reports back (ready, command result, exported files, destroy ack).
    /// </summary>
    internal sealed class FakeCefBridge : IRtPreviewCefBridge
    {
        /// <summary>
        /// Calls are recorded in call order, and commands appear as "command:" plus the command
        /// name.
        /// </summary>
        public List<string> Calls { get; } = new();
        /// <summary>
        /// The value Create returns. Any nonzero code also suppresses the ready event.
        /// </summary>
        public int CreateCode { get; set; }
        public int CommandCode { get; set; }
        public bool AnswerReady { get; set; } = true;
        public bool AnswerCommands { get; set; } = true;
        public string ExportEventName { get; set; } = "export.html";
        public string ExportedHtml { get; set; } = "<!DOCTYPE html><html><head></head><body><p data-eid=\"t1\">Edited</p></body></html>";
        /// <summary>
        /// The session id of the most recent Create, so tests can raise events for the live
        /// session.
        /// </summary>
        public string LastSessionId { get; private set; }

        public event EventHandler<RtPreviewCefEvent> EventReceived;

        public int Create(string requestId, HtmlEditorPageContext context, string sessionId)
        {
            Calls.Add("create");
            LastSessionId = sessionId;
            // The ready event is raised inside Create, before it returns, so a host sees it while
            // still in the call.
            if (CreateCode == 0 && AnswerReady)
                Raise("editor.ready", requestId, sessionId);
            return CreateCode;
        }

        public int SendCommand(string requestId, string windowId, string sessionId, HtmlEditorCommand command)
        {
            Calls.Add("command:" + command.Name);
            if (CommandCode == 0 && AnswerCommands)
                Raise("command.result", requestId, sessionId);
            return CommandCode;
        }

        public int Export(string requestId, string windowId, string sessionId, string htmlPath, string pngPath)
        {
            Calls.Add("export");
            // Writes fixed contents to whatever html and png paths the host passes, then raises
            // the configured export event.
            File.WriteAllText(htmlPath, ExportedHtml);
            File.WriteAllText(pngPath, "png");
            // Only the name "export.failed" makes success false. Any other name reports success.
            Raise(ExportEventName, requestId, sessionId, ExportEventName == "export.failed" ? false : true);
            return 0;
        }

        public int Destroy(string requestId, string windowId, string sessionId)
        {
            Calls.Add("destroy");
            Raise("destroyed", requestId, sessionId);
            return 0;
        }

        /// <summary>
        /// A false success adds the NATIVE_FAILED error code. The window id is always "win-1", and
        /// data is parsed and cloned so the element does not depend on its JsonDocument.
        /// </summary>
        public void Raise(string name, string requestId, string sessionId, bool? success = true, string data = null) =>
            EventReceived?.Invoke(this, new RtPreviewCefEvent(name, requestId, "win-1", sessionId, success, success == false ? "NATIVE_FAILED" : null, null,
                data == null ? null : JsonDocument.Parse(data).RootElement.Clone()));

        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }

    /// <summary>A temp page folder holding index.html, and the editor page context over it.</summary>
    internal sealed class EditorPage : IDisposable
    {
        /// <summary>
        /// A new GUID per instance gives each test its own folder under the system temp path.
        /// </summary>
        public string Root { get; } = Path.Combine(Path.GetTempPath(), "aieditor-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// The page folder sits two levels below Root, so Root itself is outside the page folder.
        /// </summary>
        public string PageDir => Path.Combine(Root, "pl", "page");
        public HtmlEditorPageContext Context { get; }
        public FakeCefBridge Bridge { get; } = new();
        /// <summary>
        /// The editor script text includes "&lt;/script&gt;" so that the show copy's escaping can
        /// be checked.
        /// </summary>
        public AiBeautifyEditorDocumentService Documents { get; } = new("/* editor </script> */", "/* adapter */");

        public EditorPage(string html = "<!DOCTYPE html><html><head><title>p</title></head><body><p data-eid=\"t1\">Hello</p></body></html>")
        {
            Directory.CreateDirectory(PageDir);
            File.WriteAllText(Path.Combine(PageDir, "index.html"), html);
            // The window id "win-1" matches the one the fake bridge reports, and the canvas is
            // 1920 by 1080.
            Context = new HtmlEditorPageContext("pl", "page", PageDir, Root, Path.Combine(PageDir, "index.html"),
                Path.Combine(PageDir, "index_show.html"), "win-1", 1920, 1080);
        }

        /// <summary>
        /// Each timeout defaults to 2000 ms; tests pass smaller values for the timeout cases.
        /// </summary>
        public AiBeautifyHtmlEditorHost Host(int readyMs = 2000, int commandMs = 2000, int exportMs = 2000) =>
            new(Bridge, Documents, new InlineUiDispatcher(), TimeSpan.FromMilliseconds(readyMs), TimeSpan.FromMilliseconds(commandMs), TimeSpan.FromMilliseconds(exportMs));

        public string Read(string name) => File.ReadAllText(Path.Combine(PageDir, name));

        public void Dispose()
        {
            // An IOException during deletion is swallowed, so a file that cannot be removed does
            // not fail the test.
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }
    }
}
