/*
 * Drives AiBeautifyHtmlEditorHost from start to finish against FakeCefBridge and a temp
 * EditorPage. The checks cover result objects, error codes, host state, dirty notifications, the
 * files left in the page folder and the exact order of bridge calls. The scenarios are a load,
 * edit, save and destroy round trip, load failures, command failures, a failed export followed by
 * a retry, an edit arriving during export, and one session replacing another. The fake answers
 * within each call, so every await completes without real native code.
 */
using Brireria.UI.Program.AiBeautify.Editor;
using Xunit;

namespace Program.Tests.UIProgram.Ai
{
    public class HtmlEditorHostTests
    {
        [Fact]
        public async Task LoadEditSave_WritesTheExportedPageBack_AndLeavesTheSessionClean()
        {
            using var page = new EditorPage();
            await using var host = page.Host();
            var dirtyChanges = new List<bool>();
            // Records every dirty transition, so the test can require exactly one true after the
            // edit and one false after the save.
            host.DirtyChanged += (_, dirty) => dirtyChanges.Add(dirty);

            var load = await host.LoadAsync(page.Context, CancellationToken.None);
            var show = page.Read("index_show.html");
            var add = await host.SendCommandAsync(new HtmlEditorCommand("addText", new { text = "New" }), CancellationToken.None);
            var dirtyAfterAdd = host.IsDirty;
            // Persisting exports through the bridge and commits the result. The call list below
            // shows export followed by a host.resetDirty command.
            var save = await host.PersistIfDirtyAsync(HtmlEditorPersistReason.Save, CancellationToken.None);
            await host.DestroyAsync(false, CancellationToken.None);

            Assert.True(load.Success);
            Assert.Contains("id=\"ai-beautify-editor-lite\"", show);
            // 1920 is the canvas width EditorPage puts into the context, written into the show
            // copy as data-canvas-width.
            Assert.Contains("data-canvas-width=\"1920\"", show);
            // The editor script text given to the service contains "</script>". The show copy must
            // hold it as <\/script>, so the inline script is not cut off early.
            Assert.Contains("<\\/script>", show);
            Assert.True(add.Success);
            Assert.True(dirtyAfterAdd);
            Assert.True(save.Success);
            // Only the transitions are raised: one true on the first edit and one false after the
            // save, with no repeats.
            Assert.Equal(new[] { true, false }, dirtyChanges);
            var saved = page.Read("index.html");
            Assert.Contains("Edited", saved);
            // The fake's exported HTML becomes index.html, and it contains no data-nv-runtime
            // markup.
            Assert.DoesNotContain("data-nv-runtime", saved);
            Assert.Contains("Edited", page.Read("index_show.html"));
            // After the save and destroy, no editor-* temp file (the exported html and png)
            // remains in the page folder.
            Assert.Empty(Directory.GetFiles(page.PageDir, "editor-*"));
            // The exact bridge call sequence of one full session, including the reset command sent
            // after a successful export.
            Assert.Equal(new[] { "create", "command:addText", "export", "command:host.resetDirty", "destroy" }, page.Bridge.Calls);
            Assert.Equal(HtmlEditorState.Unloaded, host.State);
        }

        [Fact]
        public async Task LoadFailures_ReportTheirCode_AndOnlyAnAcceptedCreateIsDestroyed()
        {
            using var page = new EditorPage();
            // A 50 ms ready timeout keeps the timeout case short.
            await using (var host = page.Host(readyMs: 50))
            {
                // Create still returns 0, so the native side accepts the session, but no
                // editor.ready event follows and the load waits until it times out.
                page.Bridge.AnswerReady = false;
                HtmlEditorLoadResult failed = null;
                host.Failed += (_, r) => failed = r;

                var result = await host.LoadAsync(page.Context, CancellationToken.None);

                Assert.Equal((false, "READY_TIMEOUT"), (result.Success, result.ErrorCode));
                // The Failed event hands out the very result object that LoadAsync returned.
                Assert.Same(result, failed);
                // The create was accepted, so the timed-out session is destroyed afterwards.
                Assert.Equal(new[] { "create", "destroy" }, page.Bridge.Calls);
                Assert.Equal(HtmlEditorState.Failed, host.State);
            }

            page.Bridge.Calls.Clear();
            // A nonzero create code means the native side rejected the session. The fake also
            // raises no ready event in this case, and no destroy is sent.
            page.Bridge.CreateCode = 7;
            await using (var host = page.Host())
            {
                var result = await host.LoadAsync(page.Context, CancellationToken.None);

                Assert.Equal((false, "CREATE_REJECTED"), (result.Success, result.ErrorCode));
                Assert.Equal(new[] { "create" }, page.Bridge.Calls);
                Assert.False(host.HasActiveEditor);
            }

            using var missing = new EditorPage();
            // With index.html missing, the load fails with LOAD_FAILED before any bridge call is
            // made.
            File.Delete(missing.Context.IndexHtmlPath);
            await using (var host = missing.Host())
            {
                var result = await host.LoadAsync(missing.Context, CancellationToken.None);

                Assert.Equal("LOAD_FAILED", result.ErrorCode);
                Assert.Empty(missing.Bridge.Calls);
            }
        }

        [Fact]
        public async Task Commands_FailWithoutAnEditor_OnNativeRejection_Timeout_OrAReusedRequestId_AndOnlySuccessfulEditsDirty()
        {
            using var page = new EditorPage();
            // A 50 ms command timeout keeps the unanswered-command case short.
            await using var host = page.Host(commandMs: 50);
            // Sent before any load, so the result is EDITOR_NOT_ACTIVE.
            var notActive = await host.SendCommandAsync(new HtmlEditorCommand("addText", null), CancellationToken.None);
            await host.LoadAsync(page.Context, CancellationToken.None);

            // A nonzero return from SendCommand is reported as COMMAND_REJECTED.
            page.Bridge.CommandCode = 3;
            var rejected = await host.SendCommandAsync(new HtmlEditorCommand("delete", null), CancellationToken.None);
            page.Bridge.CommandCode = 0;
            // Commands are still accepted (code 0), but no command.result is raised, so they stay
            // pending.
            page.Bridge.AnswerCommands = false;
            // Not awaited, so request r1 is still pending when the next command reuses the same
            // id.
            var first = host.SendCommandAsync(new HtmlEditorCommand("update", null) { RequestId = "r1" }, CancellationToken.None);
            // The reused id is refused at once with REQUEST_ALREADY_PENDING instead of waiting.
            var duplicate = await host.SendCommandAsync(new HtmlEditorCommand("update", null) { RequestId = "r1" }, CancellationToken.None);
            // The first r1 command never gets an answer and ends with COMMAND_TIMEOUT after 50 ms.
            var timedOut = await first;
            page.Bridge.AnswerCommands = true;
            var select = await host.SendCommandAsync(new HtmlEditorCommand("select", null), CancellationToken.None);

            Assert.Equal("EDITOR_NOT_ACTIVE", notActive.ErrorCode);
            Assert.Equal("COMMAND_REJECTED", rejected.ErrorCode);
            Assert.Equal("REQUEST_ALREADY_PENDING", duplicate.ErrorCode);
            Assert.Equal("COMMAND_TIMEOUT", timedOut.ErrorCode);
            Assert.True(select.Success);
            // The rejected delete, the timed-out update and the successful select together leave
            // the session clean.
            Assert.False(host.IsDirty);
            Assert.Equal(HtmlEditorState.Clean, host.State);

            // An element.deleted event carrying the current session id marks the session dirty
            // without any command from the host.
            page.Bridge.Raise("element.deleted", "x", page.Bridge.LastSessionId);
            Assert.True(host.IsDirty);
        }

        [Fact]
        public async Task AFailedExport_KeepsTheSessionDirty_SoTheNextSaveRetries_AndADirtySessionIsOnlyDestroyedWhenDiscarded()
        {
            using var page = new EditorPage();
            await using var host = page.Host();
            await host.LoadAsync(page.Context, CancellationToken.None);
            // A successful addImage makes the session dirty before the export is attempted.
            await host.SendCommandAsync(new HtmlEditorCommand("addImage", null), CancellationToken.None);

            // The fake then raises export.failed with success false, which yields the
            // NATIVE_FAILED error code.
            page.Bridge.ExportEventName = "export.failed";
            var failed = await host.PersistIfDirtyAsync(HtmlEditorPersistReason.Publish, CancellationToken.None);

            Assert.Equal((false, "NATIVE_FAILED"), (failed.Success, failed.ErrorCode));
            Assert.Equal((true, HtmlEditorState.Dirty), (host.IsDirty, host.State));
            // The failed export is not committed: index.html still holds the original Hello page.
            Assert.Contains("Hello", page.Read("index.html"));
            // The editor temp files are removed even when the export fails.
            Assert.Empty(Directory.GetFiles(page.PageDir, "editor-*"));
            // A dirty session cannot be destroyed without discarding, so this call throws
            // InvalidOperationException.
            await Assert.ThrowsAsync<InvalidOperationException>(() => host.DestroyAsync(false, CancellationToken.None));

            page.Bridge.ExportEventName = "export.html";
            // Because the session stayed dirty, the next persist exports again, succeeds and
            // writes the edited page.
            Assert.True((await host.PersistIfDirtyAsync(HtmlEditorPersistReason.Publish, CancellationToken.None)).Success);
            Assert.Contains("Edited", page.Read("index.html"));

            await host.SendCommandAsync(new HtmlEditorCommand("delete", null), CancellationToken.None);
            // Passing true discards the new unsaved edit, and the session is then unloaded and no
            // longer dirty.
            await host.DestroyAsync(true, CancellationToken.None);
            Assert.Equal((false, HtmlEditorState.Unloaded), (host.IsDirty, host.State));
        }

        [Fact]
        public async Task AnEditMadeWhileTheExportRuns_KeepsTheSessionDirty()
        {
            using var page = new EditorPage();
            // Subscribed before the host, so the user's edit arrives just ahead of the export result.
            page.Bridge.EventReceived += (_, e) =>
            {
                // Re-raises an editor.dirty event for the same session while the export.html event
                // is still being delivered.
                if (e.Name == "export.html")
                    page.Bridge.Raise("editor.dirty", "typing", e.SessionId);
            };
            await using var host = page.Host();
            await host.LoadAsync(page.Context, CancellationToken.None);
            await host.SendCommandAsync(new HtmlEditorCommand("addText", new { text = "New" }), CancellationToken.None);

            var save = await host.PersistIfDirtyAsync(HtmlEditorPersistReason.Save, CancellationToken.None);

            Assert.True(save.Success);
            // The save succeeds, yet the edit that arrived during the export keeps the session
            // dirty instead of being cleared by the save.
            Assert.Equal((true, HtmlEditorState.Dirty), (host.IsDirty, host.State));
        }

        [Fact]
        public async Task ANewLoadReplacesTheSession_AndLateEventsOfTheOldSessionAreIgnored()
        {
            using var page = new EditorPage();
            await using var host = page.Host();
            await host.LoadAsync(page.Context, CancellationToken.None);
            // The first session id is kept so a late event can be raised for it after the reload.
            var oldSession = host.SessionId;
            var selections = new List<RtPreviewCefEvent>();
            host.SelectionChanged += (_, e) => selections.Add(e);

            // Loading again destroys the first session before creating a new one, giving create,
            // destroy, create.
            await host.LoadAsync(page.Context, CancellationToken.None);
            // The dirty event carries the old session id, so it is ignored and the host stays
            // clean.
            page.Bridge.Raise("editor.dirty", "late", oldSession);
            // This selection event has an empty session id. It is still forwarded once, and the
            // forwarded event carries the current session id.
            page.Bridge.Raise("selection.changed", "s", "", data: "{\"selected\":false}");

            Assert.NotEqual(oldSession, host.SessionId);
            Assert.False(host.IsDirty);
            Assert.Equal(new[] { "create", "destroy", "create" }, page.Bridge.Calls);
            Assert.Equal(host.SessionId, Assert.Single(selections).SessionId);
        }
    }
}
