/*
 * Connects the shell to a native HTML editor reached through a bridge object. It runs one editor
 * session at a time, waits for the native replies to its requests, and passes native events to the
 * UI dispatcher. One lock guards all session state. Each load or destroy first moves the current
 * session into a snapshot, then cancels that snapshot's waiters and destroys its native editor
 * outside the lock. Each request to the bridge carries a fresh request id, and the EventReceived
 * handler completes the matching ready, export, command or destroy waiter once the event passes
 * the session check. A dirty flag plus a version counter lets an export mark the page clean only
 * if no edit arrived while it ran.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Brireria.Base.Threading;
using Brireria.Base.Log;

namespace Brireria.UI.Program.AiBeautify.Editor;

/// <summary>
/// shell 与 native HTML 编辑器之间的会话边界。
/// sender、事件和异步 continuation 的线程亲和性由该类型拥有。
/// </summary>
public sealed class AiBeautifyHtmlEditorHost : IAiBeautifyHtmlEditorSession, IAsyncDisposable
{
    /// <summary>
    /// Prefix on every log line written by this host, so its entries can be filtered out of the
    /// shared program log.
    /// </summary>
    private const string LogPrefix = "【AiBeautify】【HtmlEditorHost】";
    /// <summary>
    /// Defaults used by the short constructor. The destroy acknowledgement wait is fixed at two
    /// seconds and is not configurable.
    /// </summary>
    private static readonly TimeSpan DefaultReadyTimeout = TimeSpan.FromSeconds(15);
    private static readonly TimeSpan DefaultCommandTimeout = TimeSpan.FromSeconds(15);
    private static readonly TimeSpan DefaultExportTimeout = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan DefaultDestroyAckTimeout = TimeSpan.FromSeconds(2);

    /// <summary>
    /// The bridge is owned by this host: DisposeAsync unsubscribes from it and then disposes it.
    /// </summary>
    private readonly IRtPreviewCefBridge _bridge;
    private readonly IAiBeautifyEditorDocumentService _documents;
    private readonly IUiDispatcher _uiDispatcher;
    private readonly TimeSpan _readyTimeout;
    private readonly TimeSpan _commandTimeout;
    private readonly TimeSpan _exportTimeout;
    // 销毁应答按 requestId 单独关联，避免排队的 Load 消费前一次的销毁应答而假性完成。
    private readonly Dictionary<string, TaskCompletionSource<RtPreviewCefEvent>> _destroyAcks = new();
    /// <summary>
    /// Guards every mutable field below, including both dictionaries. Events reach subscribers
    /// through PostUi instead of being invoked directly while the lock is held.
    /// </summary>
    private readonly object _stateGate = new();
    /// <summary>
    /// Command waiters are keyed by session and request id, so a caller-supplied request id may be
    /// reused in a later session without matching the earlier one. SendCommandAsync removes its own
    /// entry in finally, and detaching a session clears the whole table.
    /// </summary>
    private readonly Dictionary<(string SessionId, string RequestId), TaskCompletionSource<RtPreviewCefEvent>>
        _pendingCommands = new();

    /// <summary>
    /// Moves Unloaded → Preparing → Loading → Clean, then between Clean, Dirty and Exporting while
    /// editing. A failed load leaves Failed, destroy leaves Unloaded, and dispose ends in Disposed.
    /// </summary>
    private HtmlEditorState _state = HtmlEditorState.Unloaded;
    private HtmlEditorPageContext? _context;
    private string? _sessionId;
    /// <summary>
    /// Cancelled and disposed by CancelPending once the session is detached. This aborts any load,
    /// command or export wait that linked to its token.
    /// </summary>
    private CancellationTokenSource? _sessionCancellation;
    /// <summary>
    /// Completed by an "editor.ready" or "create" event for the current session. It is cleared once
    /// loading reaches Clean.
    /// </summary>
    private TaskCompletionSource<RtPreviewCefEvent>? _readyCompletion;
    private TaskCompletionSource<RtPreviewCefEvent>? _exportCompletion;
    /// <summary>
    /// Only export events whose request id is absent or equal to this value complete
    /// _exportCompletion. Stale replies from earlier exports are therefore ignored.
    /// </summary>
    private string? _exportRequestId;
    /// <summary>
    /// Holds everything taken out of the host in one critical section. Cancellation and the native
    /// destroy can then run after the lock is released without touching the next session's fields.
    /// </summary>
    private sealed record SessionSnapshot(
        HtmlEditorPageContext? Context,
        string? SessionId,
        CancellationTokenSource? Cancellation,
        bool HasActiveEditor,
        TaskCompletionSource<RtPreviewCefEvent>? ReadyCompletion,
        TaskCompletionSource<RtPreviewCefEvent>? ExportCompletion,
        IReadOnlyList<TaskCompletionSource<RtPreviewCefEvent>> CommandCompletions);
    /// <summary>
    /// Shared by concurrent PersistIfDirtyAsync calls, so a second caller joins the running export
    /// instead of starting another.
    /// </summary>
    private Task<HtmlEditorPersistResult>? _activeExportTask;
    private long _sessionSequence;
    /// <summary>
    /// Incremented at each export start. An export clears _activeExportTask only while its own
    /// generation is still the latest, so a finished older export never drops a newer export's
    /// task.
    /// </summary>
    private long _exportGeneration;
    /// <summary>
    /// Bumped on every MarkDirty of the active current session, even when already dirty. For
    /// example, an export captures 4, an edit during export makes it 5, and SetCleanIfUnedited then
    /// keeps the page Dirty.
    /// </summary>
    private long _dirtyVersion;
    /// <summary>
    /// Set only after native Create is accepted for the current session. Commands, persistence,
    /// dirty marking and native destroy all require it.
    /// </summary>
    private bool _hasActiveEditor;
    private bool _isDirty;
    private bool _disposed;

    public AiBeautifyHtmlEditorHost(
        IRtPreviewCefBridge bridge,
        IAiBeautifyEditorDocumentService documents,
        IUiDispatcher uiDispatcher)
        : this(bridge, documents, uiDispatcher, DefaultReadyTimeout, DefaultCommandTimeout, DefaultExportTimeout)
    {
    }

    /// <summary>
    /// Zero or negative timeouts throw ArgumentOutOfRangeException. The null checks come first, so
    /// a null dependency is reported before a bad timeout.
    /// </summary>
    public AiBeautifyHtmlEditorHost(
        IRtPreviewCefBridge bridge,
        IAiBeautifyEditorDocumentService documents,
        IUiDispatcher uiDispatcher,
        TimeSpan readyTimeout,
        TimeSpan commandTimeout,
        TimeSpan exportTimeout)
    {
        ArgumentNullException.ThrowIfNull(bridge);
        ArgumentNullException.ThrowIfNull(documents);
        ArgumentNullException.ThrowIfNull(uiDispatcher);
        _readyTimeout = PositiveTimeout(readyTimeout, nameof(readyTimeout));
        _commandTimeout = PositiveTimeout(commandTimeout, nameof(commandTimeout));
        _exportTimeout = PositiveTimeout(exportTimeout, nameof(exportTimeout));
        _bridge = bridge;
        _documents = documents;
        _uiDispatcher = uiDispatcher;
        // The handler takes the lock itself and checks the session id, so events arriving after a
        // session was replaced are dropped rather than applied to the new one.
        _bridge.EventReceived += OnBridgeEventReceived;
    }

    /// <summary>
    /// All five events are raised through the UI dispatcher via PostUi, asynchronously and after
    /// the state change that caused them.
    /// </summary>
    public event EventHandler<bool>? DirtyChanged;
    public event EventHandler? Ready;
    public event EventHandler<RtPreviewCefEvent>? SelectionChanged;
    public event EventHandler<RtPreviewCefEvent>? EditorEventReceived;
    public event EventHandler<HtmlEditorLoadResult>? Failed;

    public HtmlEditorState State
    {
        get { lock (_stateGate) { return _state; } }
    }

    public bool IsDirty
    {
        get { lock (_stateGate) { return _isDirty; } }
    }

    /// <summary>
    /// Returns false when no editor is active. Calling MarkDirty while holding the lock works
    /// because Monitor locks are reentrant on the same thread.
    /// </summary>
    public bool MarkSessionDirty()
    {
        lock (_stateGate)
        {
            if (!_hasActiveEditor || _sessionId == null)
            {
                return false;
            }

            MarkDirty(_sessionId);
            return true;
        }
    }

    public bool HasActiveEditor
    {
        get { lock (_stateGate) { return _hasActiveEditor; } }
    }

    public string? SessionId
    {
        get { lock (_stateGate) { return _sessionId; } }
    }

    public string? CurrentPageUuid
    {
        get { lock (_stateGate) { return _context?.PageUuid; } }
    }

    /// <summary>
    /// The previous session is torn down before the new document is prepared. Failures and
    /// cancellations come back as an unsuccessful HtmlEditorLoadResult rather than as exceptions;
    /// only an invalid context or a disposed host throws.
    /// </summary>
    public async Task<HtmlEditorLoadResult> LoadAsync(
        HtmlEditorPageContext context,
        CancellationToken cancellationToken)
    {
        ValidateContext(context);

        SessionSnapshot replacedSession;
        string sessionId;
        CancellationTokenSource sessionCancellation;
        CancellationToken sessionToken;
        TaskCompletionSource<RtPreviewCefEvent> readyCompletion;
        bool hadDirtySession;
        lock (_stateGate)
        {
            ThrowIfDisposed();
            // Detaching and installing the new session id happen in the same critical section.
            // After this point no bridge event can match the old session.
            replacedSession = DetachCurrentSessionLocked(HtmlEditorState.Preparing);
            // Ids count up per host, for example the third load gets "html-editor-3". They are not
            // reused, so stale events never pass IsCurrentSessionLocked.
            sessionId = $"html-editor-{++_sessionSequence}";
            sessionCancellation = new CancellationTokenSource();
            sessionToken = sessionCancellation.Token;
            readyCompletion = NewCompletionSource();
            _context = context;
            _sessionId = sessionId;
            _sessionCancellation = sessionCancellation;
            _readyCompletion = readyCompletion;
            // Unsaved changes of the replaced session are dropped here without persisting.
            // Listeners only learn of it through DirtyChanged(false) below.
            hadDirtySession = _isDirty;
            _isDirty = false;
        }

        // Runs outside the lock. It wakes any old load, command or export waiter with cancellation
        // and disposes the old token source.
        CancelPending(replacedSession);
        // Uses no cancellation token, so the old native editor is torn down even when this new
        // load's caller cancels.
        await DestroyNativeAsync(replacedSession, CancellationToken.None).ConfigureAwait(false);
        if (hadDirtySession)
        {
            PostUi(() => DirtyChanged?.Invoke(this, false));
        }

        // Either the caller's token or a later LoadAsync/DestroyAsync cancelling sessionToken
        // aborts the document preparation and the ready wait.
        using var linkedCancellation = CancellationTokenSource.CreateLinkedTokenSource(
            cancellationToken,
            sessionToken);
        try
        {
            var documentPath = await _documents.PrepareShowDocumentAsync(context, linkedCancellation.Token)
                .ConfigureAwait(false);
            // Rechecks after the await, because another load may have replaced this session while
            // the document was being prepared.
            lock (_stateGate)
            {
                if (!IsCurrentSessionLocked(sessionId))
                {
                    return SessionReplacedLoadResult();
                }

                _state = HtmlEditorState.Loading;
            }

            var requestId = NewRequestId();
            // A non-zero return is a synchronous rejection. FailLoadAsync then detaches the
            // session, leaving the state Failed.
            var createResult = _bridge.Create(requestId, context, sessionId);
            if (createResult != 0)
            {
                return await FailLoadAsync(
                    sessionId,
                    "CREATE_REJECTED",
                    $"native 拒绝创建 HTML 编辑器，错误码：{createResult}")
                    .ConfigureAwait(false);
            }

            // The editor counts as active only if this session is still current. Otherwise a
            // replacing load already took its snapshot without seeing an active editor.
            bool currentSession;
            lock (_stateGate)
            {
                currentSession = IsCurrentSessionLocked(sessionId);
                if (currentSession)
                {
                    _hasActiveEditor = true;
                }
            }
            if (!currentSession)
            {
                // The replacing session's snapshot did not include this freshly created editor, so
                // it is destroyed here with a snapshot built by hand that marks it active.
                await DestroyNativeAsync(new SessionSnapshot(
                        context,
                        sessionId,
                        null,
                        true,
                        null,
                        null,
                        Array.Empty<TaskCompletionSource<RtPreviewCefEvent>>()),
                    CancellationToken.None).ConfigureAwait(false);
                return SessionReplacedLoadResult();
            }

            // Ends with TimeoutException after _readyTimeout, or OperationCanceledException when
            // cancelled. Cancellation includes CancelPending calling TrySetCanceled on
            // readyCompletion.
            var readyEvent = await readyCompletion.Task
                .WaitAsync(_readyTimeout, linkedCancellation.Token)
                .ConfigureAwait(false);
            if (!EventSuccess(readyEvent))
            {
                return await FailLoadAsync(
                    sessionId,
                    EventErrorCode(readyEvent, "CREATE_FAILED"),
                    EventErrorMessage(readyEvent, "native 创建 HTML 编辑器失败。"))
                    .ConfigureAwait(false);
            }

            // The ready event may have arrived just before a replacement, so currency is checked
            // once more before the state moves to Clean.
            lock (_stateGate)
            {
                if (!IsCurrentSessionLocked(sessionId))
                {
                    return SessionReplacedLoadResult();
                }

                _readyCompletion = null;
                _state = HtmlEditorState.Clean;
            }
            NLogHelper.LogInfo(LogModuleType.Program,
                $"{LogPrefix}编辑器加载完成 session={sessionId} page={context.PageUuid}");
            PostUi(() => Ready?.Invoke(this, EventArgs.Empty));
            return new HtmlEditorLoadResult(true);
        }
        catch (TimeoutException ex)
        {
            // Each failure path goes through FailLoadAsync, which detaches and destroys only if
            // sessionId is still current.
            LogError("等待 editor.ready 超时", ex);
            return await FailLoadAsync(sessionId, "READY_TIMEOUT", "等待 HTML 编辑器就绪超时。")
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException ex)
        {
            NLogHelper.LogInfo(LogModuleType.Program,
                $"{LogPrefix}加载取消 session={sessionId} message={ex.Message}");
            return await FailLoadAsync(sessionId, "LOAD_CANCELED", "HTML 编辑器加载已取消。")
                .ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            LogError("加载 HTML 编辑器失败", ex);
            return await FailLoadAsync(sessionId, "LOAD_FAILED", ex.Message).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Joins or starts an export and returns its task without awaiting it. With no active editor or
    /// no unsaved changes it completes at once with success.
    /// </summary>
    public Task<HtmlEditorPersistResult> PersistIfDirtyAsync(
        HtmlEditorPersistReason reason,
        CancellationToken cancellationToken)
    {
        lock (_stateGate)
        {
            ThrowIfDisposed();
            if (!_hasActiveEditor || !_isDirty)
            {
                return Task.FromResult(new HtmlEditorPersistResult(true));
            }
            // Returns the running export even if this caller's reason or token differ; the first
            // caller's token governs that export.
            if (_activeExportTask != null)
            {
                return _activeExportTask;
            }

            var context = _context ?? throw new InvalidOperationException("HTML 编辑器缺少页面上下文。");
            var sessionId = _sessionId ?? throw new InvalidOperationException("HTML 编辑器缺少会话标识。");
            // Without a session token source only the caller's token can cancel the export.
            var sessionToken = _sessionCancellation?.Token ?? CancellationToken.None;
            var generation = ++_exportGeneration;
            _state = HtmlEditorState.Exporting;
            // RunExportAsync yields before touching shared state. It therefore returns here, and
            // _activeExportTask is assigned, before its first lock, which runs on another thread.
            _activeExportTask = RunExportAsync(
                reason,
                context,
                sessionId,
                sessionToken,
                cancellationToken,
                generation);
            return _activeExportTask;
        }
    }

    /// <summary>
    /// Sends one named command to the native editor and waits up to _commandTimeout for the reply
    /// with the same request id. Most failures become a HtmlEditorCommandResult with an error code;
    /// only bad arguments or a disposed host throw.
    /// </summary>
    public async Task<HtmlEditorCommandResult> SendCommandAsync(
        HtmlEditorCommand command,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(command);
        if (string.IsNullOrWhiteSpace(command.Name))
        {
            throw new ArgumentException("编辑器命令名称不能为空。", nameof(command));
        }

        // A caller-supplied RequestId is kept so the caller can correlate the reply. Otherwise a
        // fresh 32-digit hex id is used.
        var requestId = string.IsNullOrWhiteSpace(command.RequestId) ? NewRequestId() : command.RequestId;
        var completion = NewCompletionSource();
        string sessionId;
        string windowId;
        CancellationToken sessionToken;
        lock (_stateGate)
        {
            ThrowIfDisposed();
            if (!_hasActiveEditor || _context == null || _sessionId == null)
            {
                return new HtmlEditorCommandResult(false, "EDITOR_NOT_ACTIVE", "HTML 编辑器尚未加载。");
            }

            sessionId = _sessionId;
            windowId = _context.WindowId;
            sessionToken = _sessionCancellation?.Token ?? CancellationToken.None;
            // A second send with the same session and request id while the first is still waiting
            // is refused rather than overwriting its waiter.
            if (!_pendingCommands.TryAdd((sessionId, requestId), completion))
            {
                return new HtmlEditorCommandResult(false, "REQUEST_ALREADY_PENDING", "同一请求正在处理，请勿重复提交。");
            }
        }

        using var linkedCancellation = CancellationTokenSource.CreateLinkedTokenSource(
            cancellationToken,
            sessionToken);
        try
        {
            // Uses the window id captured under the lock, so a concurrent reload cannot redirect
            // this command to another window.
            var commandResult = _bridge.SendCommand(requestId, windowId, sessionId, command);
            if (commandResult != 0)
            {
                NLogHelper.LogWarn(LogModuleType.Program,
                    $"{LogPrefix}native 同步拒绝编辑器命令 command={command.Name} " +
                    $"code={commandResult} request={requestId} session={sessionId} window={windowId}");
                return new HtmlEditorCommandResult(
                    false,
                    "COMMAND_REJECTED",
                    $"native 拒绝编辑器命令，错误码：{commandResult}");
            }

            // The event handler completes this task when a current-session event carries this
            // request id. A detached session cancels it through CancelPending.
            var commandEvent = await completion.Task
                .WaitAsync(_commandTimeout, linkedCancellation.Token)
                .ConfigureAwait(false);
            var success = EventSuccess(commandEvent);
            // Only the six names in IsMutatingCommand mark the page dirty. The "host.resetDirty"
            // command sent after an export is not among them.
            if (success && IsMutatingCommand(command.Name))
            {
                MarkDirty(sessionId);
            }

            return new HtmlEditorCommandResult(
                success,
                success ? null : EventErrorCode(commandEvent, "COMMAND_FAILED"),
                success ? null : EventErrorMessage(commandEvent, "编辑器命令执行失败。"),
                commandEvent.Data);
        }
        catch (TimeoutException ex)
        {
            LogError($"编辑器命令超时 command={command.Name}", ex);
            return new HtmlEditorCommandResult(false, "COMMAND_TIMEOUT", "等待编辑器命令结果超时。");
        }
        catch (OperationCanceledException ex)
        {
            NLogHelper.LogInfo(LogModuleType.Program,
                $"{LogPrefix}命令取消 command={command.Name} message={ex.Message}");
            return new HtmlEditorCommandResult(false, "COMMAND_CANCELED", "编辑器命令已取消。");
        }
        catch (Exception ex)
        {
            LogError($"编辑器命令异常 command={command.Name}", ex);
            return new HtmlEditorCommandResult(false, "COMMAND_FAILED", ex.Message);
        }
        finally
        {
            // Runs on every exit path, including early rejection. If the session was detached
            // meanwhile, Clear already removed the entry and this Remove does nothing.
            lock (_stateGate)
            {
                _pendingCommands.Remove((sessionId, requestId));
            }
        }
    }

    /// <summary>
    /// Throws InvalidOperationException while unsaved changes exist unless discardChanges is true.
    /// The caller's token can stop it only before the native destroy request is posted.
    /// </summary>
    public async Task DestroyAsync(bool discardChanges, CancellationToken cancellationToken)
    {
        bool dirtyChanged;
        SessionSnapshot snapshot;
        lock (_stateGate)
        {
            ThrowIfDisposed();
            if (_isDirty && !discardChanges)
            {
                throw new InvalidOperationException("HTML 编辑器存在未保存修改，不能直接销毁。");
            }

            // Remembered so DirtyChanged(false) is raised only when the flag actually drops from
            // true.
            dirtyChanged = _isDirty;
            snapshot = DetachCurrentSessionLocked(HtmlEditorState.Unloaded);
            _isDirty = false;
        }

        CancelPending(snapshot);
        await DestroyNativeAsync(snapshot, cancellationToken).ConfigureAwait(false);
        if (dirtyChanged)
        {
            PostUi(() => DirtyChanged?.Invoke(this, false));
        }
    }

    /// <summary>
    /// Destroys the current native editor, unsubscribes, then disposes the bridge. Calling it again
    /// returns at once.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        SessionSnapshot snapshot;
        lock (_stateGate)
        {
            // After the first call, other public methods throw ObjectDisposedException through
            // ThrowIfDisposed, but a second DisposeAsync simply returns.
            if (_disposed)
            {
                return;
            }

            snapshot = DetachCurrentSessionLocked(HtmlEditorState.Unloaded);
            _isDirty = false;
            _disposed = true;
        }

        CancelPending(snapshot);
        await DestroyNativeAsync(snapshot, CancellationToken.None).ConfigureAwait(false);
        // Unsubscribing only after the native destroy lets the destroy acknowledgement still reach
        // _destroyAcks.
        _bridge.EventReceived -= OnBridgeEventReceived;
        await _bridge.DisposeAsync().ConfigureAwait(false);
        // State is Unloaded between detaching and this point; it becomes Disposed only once the
        // bridge is disposed.
        lock (_stateGate)
        {
            _state = HtmlEditorState.Disposed;
        }
    }

    /// <summary>
    /// Filters native events by session, completes the waiter that matches the event, forwards the
    /// event to the UI and updates dirty tracking. Any exception is logged and swallowed so the
    /// bridge's event loop is not broken.
    /// </summary>
    private void OnBridgeEventReceived(object? sender, RtPreviewCefEvent editorEvent)
    {
        try
        {
            var eventName = NormalizeEventName(editorEvent);
            // A "sessionId" string inside Data takes precedence over the event's own SessionId
            // property.
            var sessionId = EventString(editorEvent, "sessionId") ?? editorEvent.SessionId;
            // selection.changed 可能不带 sessionId，此时由 host 快照当前会话补入事件，
            // 后续仍按会话校验，不放行串会话。
            if (string.IsNullOrWhiteSpace(sessionId) && eventName == "selection.changed")
            {
                lock (_stateGate)
                {
                    sessionId = _sessionId;
                }

                if (!string.IsNullOrWhiteSpace(sessionId))
                {
                    editorEvent = editorEvent with { SessionId = sessionId };
                }
            }

            // Events without any session id stop here, including destroy acknowledgements that
            // carry none.
            if (string.IsNullOrWhiteSpace(sessionId))
            {
                return;
            }

            // As with the session id, a "requestId" string in Data wins over the event property.
            var requestId = EventString(editorEvent, "requestId") ?? editorEvent.RequestId;
            TaskCompletionSource<RtPreviewCefEvent>? correlatedCommand = null;
            // Destroy acknowledgements belong to already detached sessions, so they are matched
            // before the current-session check that would discard them.
            lock (_stateGate)
            {
                if (requestId != null
                    && _destroyAcks.Remove(requestId, out var destroyAck))
                {
                    destroyAck.TrySetResult(editorEvent);
                    return;
                }
            }

            // Events for disposed hosts or replaced sessions are dropped, so late replies cannot
            // complete waiters of the new session.
            lock (_stateGate)
            {
                if (_disposed || !IsCurrentSessionLocked(sessionId))
                {
                    return;
                }

                if (requestId != null)
                {
                    _pendingCommands.TryGetValue((sessionId, requestId), out correlatedCommand);
                }

                // The switch can override a command match: "editor.ready" and "create" always go
                // to the ready waiter, and export events go to the export waiter.
                switch (eventName)
                {
                    case "editor.ready":
                    case "create":
                        correlatedCommand = _readyCompletion;
                        break;
                    case "export.html":
                    case "export.failed":
                    case "export":
                        // An export reply with no request id is treated as belonging to the
                        // current export.
                        if (requestId == null || requestId == _exportRequestId)
                        {
                            correlatedCommand = _exportCompletion;
                        }

                        break;
                }
            }

            // Every event that passes the session check is forwarded, in addition to the specific
            // handling below.
            PostUi(() => EditorEventReceived?.Invoke(this, editorEvent));

            // 局部删除（element.deleted）同样改变了页面内容，必须置 dirty，
            // 否则换页/退出会绕过 Persist。
            if (eventName == "editor.dirty" || eventName == "element.deleted")
            {
                MarkDirty(sessionId);
            }
            else if (eventName == "selection.changed")
            {
                PostUi(() => SelectionChanged?.Invoke(this, editorEvent));
            }

            // Completed outside the lock. RunContinuationsAsynchronously keeps the awaiting code
            // from running inline on this handler's thread.
            correlatedCommand?.TrySetResult(editorEvent);
        }
        catch (Exception ex)
        {
            LogError("处理 native 编辑器事件失败", ex);
        }
    }

    /// <summary>
    /// Tears down a load that failed and raises Failed. If another load already replaced the
    /// session, it only returns the failure, leaving the newer session and state untouched.
    /// </summary>
    private async Task<HtmlEditorLoadResult> FailLoadAsync(
        string sessionId,
        string errorCode,
        string errorMessage)
    {
        SessionSnapshot snapshot;
        lock (_stateGate)
        {
            if (!IsCurrentSessionLocked(sessionId))
            {
                return new HtmlEditorLoadResult(false, errorCode, errorMessage);
            }

            // The Failed state and the detached snapshot are set together, so the half-created
            // editor is destroyed below.
            snapshot = DetachCurrentSessionLocked(HtmlEditorState.Failed);
        }

        CancelPending(snapshot);
        await DestroyNativeAsync(snapshot, CancellationToken.None).ConfigureAwait(false);
        var result = new HtmlEditorLoadResult(false, errorCode, errorMessage);
        PostUi(() => Failed?.Invoke(this, result));
        return result;
    }

    /// <summary>
    /// Restores Dirty after a failed export so the unsaved changes are not lost. A replaced session
    /// is left alone, and the failure result is returned either way.
    /// </summary>
    private HtmlEditorPersistResult KeepDirty(
        string sessionId,
        string errorCode,
        string errorMessage)
    {
        lock (_stateGate)
        {
            if (IsCurrentSessionLocked(sessionId))
            {
                _isDirty = true;
                _state = HtmlEditorState.Dirty;
            }
        }

        return new HtmlEditorPersistResult(false, errorCode, errorMessage);
    }

    /// <summary>
    /// Clears the dirty flag only if no edit happened after the export captured dirtyVersion. On a
    /// mismatch it only moves the state from Exporting back to Dirty.
    /// </summary>
    private void SetCleanIfUnedited(string sessionId, long dirtyVersion)
    {
        bool changed;
        lock (_stateGate)
        {
            if (!IsCurrentSessionLocked(sessionId))
            {
                return;
            }

            if (_dirtyVersion != dirtyVersion)
            {
                _state = HtmlEditorState.Dirty;
                return;
            }

            changed = _isDirty;
            _isDirty = false;
            _state = HtmlEditorState.Clean;
        }

        if (changed)
        {
            PostUi(() => DirtyChanged?.Invoke(this, false));
        }
    }

    /// <summary>
    /// Ignores replaced sessions and sessions without an active editor. DirtyChanged(true) is
    /// posted only on the clean-to-dirty transition, while the version counter moves on every call.
    /// </summary>
    private void MarkDirty(string sessionId)
    {
        var changed = false;
        lock (_stateGate)
        {
            if (IsCurrentSessionLocked(sessionId) && _hasActiveEditor)
            {
                _dirtyVersion++;
            }

            if (IsCurrentSessionLocked(sessionId) && _hasActiveEditor && !_isDirty)
            {
                _isDirty = true;
                _state = HtmlEditorState.Dirty;
                changed = true;
            }
        }

        if (changed)
        {
            PostUi(() => DirtyChanged?.Invoke(this, true));
        }
    }

    /// <summary>
    /// Asks native to write HTML and PNG files, commits the HTML as the page document, refreshes
    /// the page image and resets the editor's dirty baseline. Failures, timeouts and cancellation
    /// keep the page dirty; temporary files are deleted on every path.
    /// </summary>
    private async Task<HtmlEditorPersistResult> RunExportAsync(
        HtmlEditorPersistReason reason,
        HtmlEditorPageContext context,
        string sessionId,
        CancellationToken sessionToken,
        CancellationToken callerToken,
        long generation)
    {
        // 避开在作为 UI 线程的调用方栈内无 await 地执行全部导出逻辑。
        await Task.Yield();

        var requestId = NewRequestId();
        // 临时文件随机名，避免命中缓存；无论成功、取消或失败都在 finally 中清理。
        var tempHtmlPath = Path.Combine(context.PageDirectory, $"editor-{sessionId}-{requestId}.html");
        // For example, session "html-editor-2" with request id abc writes
        // "editor-html-editor-2-abc.html" and ".png" into the page directory.
        var tempPngPath = Path.Combine(context.PageDirectory, $"editor-{sessionId}-{requestId}.png");
        var sessionArtifacts = new[] { tempHtmlPath, tempPngPath };
        var completion = NewCompletionSource();
        long dirtyVersion;
        // The session may have been replaced during Task.Yield. In that case the export ends
        // before native is asked to write anything.
        lock (_stateGate)
        {
            if (!IsCurrentSessionLocked(sessionId) || !_hasActiveEditor)
            {
                // This early return releases the shared export task, but only while no newer
                // export has started.
                if (_exportGeneration == generation)
                {
                    _activeExportTask = null;
                }

                return new HtmlEditorPersistResult(false, "SESSION_REPLACED", "导出前编辑器会话已被替换。");
            }

            // Registering the request id and waiter before calling Export lets a fast native reply
            // be matched.
            _exportRequestId = requestId;
            _exportCompletion = completion;
            dirtyVersion = _dirtyVersion;
        }

        using var linkedCancellation = CancellationTokenSource.CreateLinkedTokenSource(
            callerToken,
            sessionToken);
        HtmlEditorPersistResult? result = null;
        try
        {
            NLogHelper.LogInfo(LogModuleType.Program,
                $"{LogPrefix}开始导出 reason={reason} session={sessionId}");
            // A non-zero code means native refused synchronously, so no reply is awaited and the
            // page stays dirty.
            var exportCode = _bridge.Export(
                requestId,
                context.WindowId,
                sessionId,
                tempHtmlPath,
                tempPngPath);
            if (exportCode != 0)
            {
                result = KeepDirty(sessionId, "EXPORT_REJECTED", $"native 拒绝导出 HTML，错误码：{exportCode}");
            }
            else
            {
                var exportEvent = await completion.Task
                    .WaitAsync(_exportTimeout, linkedCancellation.Token)
                    .ConfigureAwait(false);
                // An "export.failed" event is treated as failure even if its success flag says
                // true.
                var normalizedEventName = NormalizeEventName(exportEvent);
                if (!EventSuccess(exportEvent) || normalizedEventName == "export.failed")
                {
                    result = KeepDirty(
                        sessionId,
                        EventErrorCode(exportEvent, "EXPORT_FAILED"),
                        EventErrorMessage(exportEvent, "HTML 编辑器导出失败。"));
                }
                else
                {
                    // Committing uses the linked token, so cancelling the caller or the session
                    // before this finishes reports EXPORT_CANCELED and keeps the page dirty.
                    await _documents.CommitExportAsync(context, tempHtmlPath, linkedCancellation.Token)
                        .ConfigureAwait(false);

                    // 落盘后更新页面预览图，失败只告警。
                    if (!AiBeautifyPersistPageImageHook.TryUpsert(context.PlayListUuid, context.PageUuid, tempPngPath))
                    {
                        // Logged under the Device module. A missing or failed page image does not
                        // fail the persist.
                        NLogHelper.LogWarn(LogModuleType.Device,
                            $"{LogPrefix}Persist 后 UpsertPageImage 失败或 PNG 缺失 pl={context.PlayListUuid} page={context.PageUuid} png={tempPngPath}");
                    }

                    // 导出已确认成功，dirty 状态回到 clean，不依赖可选的 DOM 基线重置是否成功。
                    var resetResult = await SendCommandAsync(
                            new HtmlEditorCommand(
                                "host.resetDirty",
                                new
                                {
                                    width = context.CanvasWidth,
                                    height = context.CanvasHeight,
                                }),
                            linkedCancellation.Token)
                        .ConfigureAwait(false);
                    // Both branches report success, because the HTML is already committed.
                    if (!resetResult.Success)
                    {
                        // 重置失败不回退导出已成功的事实。
                        NLogHelper.LogWarn(LogModuleType.Program,
                            $"{LogPrefix}重置 dirty 失败，跳过重载（导出已提交）session={sessionId} " +
                            $"code={resetResult.ErrorCode} message={resetResult.ErrorMessage}");
                        // Both branches end clean because the export has already been committed,
                        // unless the page was edited after the export started.
                        SetCleanIfUnedited(sessionId, dirtyVersion);
                        result = new HtmlEditorPersistResult(true);
                    }
                    else
                    {
                        SetCleanIfUnedited(sessionId, dirtyVersion);
                        NLogHelper.LogInfo(LogModuleType.Program,
                            $"{LogPrefix}导出提交完成 reason={reason} session={sessionId}");
                        result = new HtmlEditorPersistResult(true);
                    }
                }
            }
        }
        catch (TimeoutException ex)
        {
            LogError("等待 HTML 导出超时", ex);
            result = KeepDirty(sessionId, "EXPORT_TIMEOUT", "等待 HTML 编辑器导出超时。");
        }
        catch (OperationCanceledException ex)
        {
            NLogHelper.LogInfo(LogModuleType.Program,
                $"{LogPrefix}导出取消 session={sessionId} message={ex.Message}");
            result = KeepDirty(sessionId, "EXPORT_CANCELED", "HTML 编辑器导出已取消。");
        }
        catch (Exception ex)
        {
            LogError("HTML 导出或落盘失败", ex);
            result = KeepDirty(sessionId, "EXPORT_FAILED", ex.Message);
        }
        finally
        {
            // Clears the export waiter only if it still belongs to this request, and the shared
            // task only if no newer export has started.
            lock (_stateGate)
            {
                if (_exportRequestId == requestId)
                {
                    _exportRequestId = null;
                    _exportCompletion = null;
                }

                if (_exportGeneration == generation)
                {
                    _activeExportTask = null;
                }
            }

            // 清理临时文件（随机名，失败也清，防残留）。
            try
            {
                // Uses CancellationToken.None so cleanup still runs after the export was
                // cancelled.
                await _documents.DeleteSessionArtifactsAsync(context, sessionArtifacts, CancellationToken.None)
                    .ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                LogError("清理导出临时文件失败", ex);
            }
        }

        // Every path through the try sets result, including all three catch blocks.
        return result!;
    }

    /// <summary>
    /// Asks native to close the snapshot's editor and waits up to two seconds for an
    /// acknowledgement with the same request id. Errors and timeouts are logged rather than thrown,
    /// except a cancelled token before the request is sent.
    /// </summary>
    private async Task DestroyNativeAsync(SessionSnapshot snapshot, CancellationToken cancellationToken)
    {
        // Snapshots of sessions whose Create was never accepted have nothing native to close.
        if (!snapshot.HasActiveEditor || snapshot.Context == null || snapshot.SessionId == null)
        {
            return;
        }

        cancellationToken.ThrowIfCancellationRequested();
        var destroyRequestId = NewRequestId();
        var completion = NewCompletionSource();
        // Registered before the Destroy call so an acknowledgement arriving immediately is matched
        // by the event handler.
        lock (_stateGate)
        {
            _destroyAcks[destroyRequestId] = completion;
        }

        try
        {
            // A non-zero code means native refused synchronously; the finally still removes the
            // waiter.
            var destroyCode = _bridge.Destroy(destroyRequestId, snapshot.Context.WindowId, snapshot.SessionId);
            if (destroyCode != 0)
            {
                NLogHelper.LogWarn(LogModuleType.Program,
                    $"{LogPrefix}native 销毁返回失败 code={destroyCode} session={snapshot.SessionId}");
                return;
            }

            // 投递成功后仅有界等待销毁确认，应答超时只告警放行，避免确认事件丢失时永久挂起。
            try
            {
                // CancellationToken.None keeps a caller's cancellation from cutting the
                // acknowledgement wait short once the request is sent.
                await completion.Task
                    .WaitAsync(DefaultDestroyAckTimeout, CancellationToken.None)
                    .ConfigureAwait(false);
            }
            catch (TimeoutException)
            {
                NLogHelper.LogWarn(LogModuleType.Program,
                    $"{LogPrefix}等待 native destroy 应答超时，放行（{DefaultDestroyAckTimeout.TotalSeconds:0.#}s）" +
                    $"session={snapshot.SessionId} requestId={destroyRequestId}");
            }
        }
        catch (Exception ex)
        {
            LogError("销毁 native HTML 编辑器失败", ex);
        }
        finally
        {
            // Removes the waiter whether or not the acknowledgement arrived, so _destroyAcks does
            // not grow.
            lock (_stateGate)
            {
                _destroyAcks.Remove(destroyRequestId);
            }
        }

        await Task.CompletedTask.ConfigureAwait(false);
    }

    /// <summary>
    /// Must be called with _stateGate held. It copies the session fields into a snapshot, resets
    /// them, clears the command table and sets nextState, leaving _isDirty and the counters to the
    /// caller.
    /// </summary>
    private SessionSnapshot DetachCurrentSessionLocked(HtmlEditorState nextState)
    {
        var snapshot = new SessionSnapshot(
            _context,
            _sessionId,
            _sessionCancellation,
            _hasActiveEditor,
            _readyCompletion,
            _exportCompletion,
            _pendingCommands.Values.ToArray());
        _context = null;
        _sessionId = null;
        _sessionCancellation = null;
        _hasActiveEditor = false;
        _readyCompletion = null;
        _exportCompletion = null;
        _exportRequestId = null;
        _pendingCommands.Clear();
        _state = nextState;
        return snapshot;
    }

    private static void CancelPending(SessionSnapshot snapshot)
    {
        try
        {
            // Cancelling the token wakes waits linked to it, such as document preparation, before
            // their completions are cancelled below.
            snapshot.Cancellation?.Cancel();
        }
        catch (ObjectDisposedException)
        {
            // 并发销毁已经释放取消源，当前快照不再持有有效唤醒句柄。
        }

        // TrySetCanceled leaves already completed waiters unchanged.
        snapshot.ReadyCompletion?.TrySetCanceled();
        snapshot.ExportCompletion?.TrySetCanceled();
        foreach (var completion in snapshot.CommandCompletions)
        {
            completion.TrySetCanceled();
        }

        // Disposed last, after cancellation has been signalled to linked sources.
        snapshot.Cancellation?.Dispose();
    }

    /// <summary>
    /// Ordinal comparison. A null current session never equals a non-null id.
    /// </summary>
    private bool IsCurrentSessionLocked(string sessionId)
    {
        return string.Equals(_sessionId, sessionId, StringComparison.Ordinal);
    }

    /// <summary>
    /// Posts at normal priority. A dispatcher failure is logged rather than thrown, so state
    /// changes already made are not undone by a UI problem.
    /// </summary>
    private void PostUi(Action action)
    {
        try
        {
            _uiDispatcher.Post(action, UiDispatchPriority.Normal);
        }
        catch (Exception ex)
        {
            LogError("投递 HTML 编辑器 UI 事件失败", ex);
        }
    }

    /// <summary>
    /// Trims and lower-cases the name. For a generic "editor.event", the "event" string in Data is
    /// used instead: Data {"event":" Export.HTML "} gives "export.html".
    /// </summary>
    private static string NormalizeEventName(RtPreviewCefEvent editorEvent)
    {
        if (!string.Equals(editorEvent.Name, "editor.event", StringComparison.OrdinalIgnoreCase))
        {
            return editorEvent.Name.Trim().ToLowerInvariant();
        }

        return (EventString(editorEvent, "event") ?? editorEvent.Name).Trim().ToLowerInvariant();
    }

    /// <summary>
    /// Returns null unless Data is a JSON object whose property is a JSON string. Numbers or
    /// booleans under that name are ignored.
    /// </summary>
    private static string? EventString(RtPreviewCefEvent editorEvent, string propertyName)
    {
        if ( editorEvent.Data is { ValueKind: JsonValueKind.Object } data &&
             data.TryGetProperty(propertyName, out var element) &&
             element.ValueKind == JsonValueKind.String)
        {
            return element.GetString();
        }

        return null;
    }

    /// <summary>
    /// Order of precedence: the event's Success property, then a boolean "success" in Data, then
    /// the name. With neither flag present, only "export.failed" counts as failure.
    /// </summary>
    private static bool EventSuccess(RtPreviewCefEvent editorEvent)
    {
        if (editorEvent.Success.HasValue)
        {
            return editorEvent.Success.Value;
        }

        if (editorEvent.Data is { ValueKind: JsonValueKind.Object } data &&
            data.TryGetProperty("success", out var success) &&
            success.ValueKind is JsonValueKind.True or JsonValueKind.False)
        {
            return success.GetBoolean();
        }

        return !string.Equals(NormalizeEventName(editorEvent), "export.failed", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A blank ErrorCode property falls through to Data's "errorCode", then to the fallback.
    /// </summary>
    private static string EventErrorCode(RtPreviewCefEvent editorEvent, string fallback)
    {
        return !string.IsNullOrWhiteSpace(editorEvent.ErrorCode)
            ? editorEvent.ErrorCode
            : EventString(editorEvent, "errorCode") ?? fallback;
    }

    /// <summary>
    /// Unlike the code, only a null message falls through, so an empty ErrorMessage is returned as
    /// is.
    /// </summary>
    private static string EventErrorMessage(RtPreviewCefEvent editorEvent, string fallback)
    {
        return editorEvent.ErrorMessage ?? EventString(editorEvent, "errorMessage") ?? fallback;
    }

    /// <summary>
    /// Exact, case-sensitive names. Only these commands mark the page dirty after a successful
    /// reply.
    /// </summary>
    private static bool IsMutatingCommand(string commandName)
    {
        return commandName is "addText" or "addImage" or "update" or "updateSelected" or "delete" or "deleteSelected";
    }

    private static HtmlEditorLoadResult SessionReplacedLoadResult()
    {
        return new HtmlEditorLoadResult(false, "SESSION_REPLACED", "编辑器会话已被替换。");
    }

    /// <summary>
    /// RunContinuationsAsynchronously keeps awaiting code from running inline inside TrySetResult,
    /// which the event handler calls.
    /// </summary>
    private static TaskCompletionSource<RtPreviewCefEvent> NewCompletionSource()
    {
        return new TaskCompletionSource<RtPreviewCefEvent>(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    /// <summary>
    /// The "N" format gives 32 hex digits without hyphens; the same form is used in temporary
    /// export file names.
    /// </summary>
    private static string NewRequestId()
    {
        return Guid.NewGuid().ToString("N");
    }

    private static TimeSpan PositiveTimeout(TimeSpan value, string parameterName)
    {
        if (value <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(parameterName, "超时必须大于零。");
        }

        return value;
    }

    /// <summary>
    /// Every path and id must be non-blank and the canvas must be at least 1×1, otherwise
    /// ArgumentException is thrown before any session state changes.
    /// </summary>
    private static void ValidateContext(HtmlEditorPageContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        if (string.IsNullOrWhiteSpace(context.PlayListUuid) ||
            string.IsNullOrWhiteSpace(context.PageUuid) ||
            string.IsNullOrWhiteSpace(context.PageDirectory) ||
            string.IsNullOrWhiteSpace(context.ResourceRoot) ||
            string.IsNullOrWhiteSpace(context.IndexHtmlPath) ||
            string.IsNullOrWhiteSpace(context.IndexShowHtmlPath) ||
            string.IsNullOrWhiteSpace(context.WindowId) ||
            context.CanvasWidth <= 0 ||
            context.CanvasHeight <= 0)
        {
            throw new ArgumentException("HTML 编辑器页面上下文无效。", nameof(context));
        }
    }

    /// <summary>
    /// Called inside the lock by public methods so the check and the following state change are
    /// atomic.
    /// </summary>
    private void ThrowIfDisposed()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
    }

    /// <summary>
    /// Logs under the Program module with the shared prefix.
    /// </summary>
    private static void LogError(string message, Exception exception)
    {
        NLogHelper.LogError(LogModuleType.Program, LogPrefix + message, exception);
    }
}
