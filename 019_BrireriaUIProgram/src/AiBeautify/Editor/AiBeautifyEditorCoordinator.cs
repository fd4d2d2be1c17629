/*
 * Links an HTML editor session with a property panel view model. It activates the session for the
 * current page, sends add, replace, delete and text-update commands, and turns editor results back
 * into confirmed or rolled-back selections. Every command first captures a snapshot of the context
 * (version, page assets, session id, token) and is checked against the live state with IsCurrent,
 * so results that arrive after a page switch, deactivation or session change come back as
 * STALE_CONTEXT. Commands pass one at a time through a single-slot semaphore, and text edits wait
 * out a 200 ms debounce. Failures other than cancellation or staleness are raised through
 * CommandFailed on the UI dispatcher.
 */
using Brireria.Bll.Interface.AiBeautify;
using Brireria.Base.Log;
using Brireria.Base.Threading;
using Brireria.Base.Utils.Helper;
using Brireria.UI.Program.ViewModel.AiBeautify.Editor;
using System.Collections.Concurrent;
using System.Text.Json;
using System.Windows;

namespace Brireria.UI.Program.AiBeautify.Editor
{
    /// <summary>
    /// HTML CEF 编辑器上下文协调器，维护编辑器会话激活、编辑命令发送、编辑选区确认与失败回退。
    /// </summary>
    public sealed class AiBeautifyEditorCoordinator : IDisposable
    {
        private const string LogPrefix = "【AiBeautify】【EditorPanels】";
        /// <summary>
        /// Debounce window for text edits: each new change restarts the wait, so only the last
        /// change made within this window is sent.
        /// </summary>
        private static readonly TimeSpan TextDebounceDelay = TimeSpan.FromMilliseconds(200);

        private readonly IAiBeautifyHtmlEditorSession _session;
        private readonly IAiBeautifyEditorMediaService _mediaService;
        private readonly AiBeautifyPropertyPanelViewModel _properties;
        private readonly IUiDispatcher _uiDispatcher;
        private readonly IAiBeautifyEditorDelay _delay;
        /// <summary>
        /// Guards the context fields below and _pendingWork, so that snapshots and currency checks
        /// see one consistent state.
        /// </summary>
        private readonly object _stateGate = new();
        /// <summary>
        /// Lets only one editor command be in flight at a time; SendCommandAsync waits on it before
        /// every send.
        /// </summary>
        private readonly SemaphoreSlim _commandGate = new(1, 1);
        /// <summary>
        /// Cancelled by Dispose; the context and debounce sources are linked to it, so disposal
        /// also cancels every pending wait and send.
        /// </summary>
        private readonly CancellationTokenSource _lifetimeCts = new();

        /// <summary>
        /// One source per page context: SetPageContext replaces it and Deactivate clears it. Its
        /// token travels in each snapshot, so leaving a page cancels that page's in-flight work.
        /// </summary>
        private CancellationTokenSource? _contextCts;
        private CancellationTokenSource? _debounceCts;
        private AiBeautifyEditorPageAssets? _pageAssets;
        private double _canvasWidth;
        private double _canvasHeight;
        private string? _sessionId;
        /// <summary>
        /// Incremented on every activation, page change and deactivation. A snapshot taken earlier
        /// then fails IsCurrent even if the same page assets and session id come back later.
        /// </summary>
        private long _contextVersion;
        private bool _isActive;
        private bool _disposed;
        /// <summary>
        /// The most recent flush or debounce task recorded by SetPendingWork, returned by
        /// WhenIdleAsync.
        /// </summary>
        private Task _pendingWork = Task.CompletedTask;

        public AiBeautifyEditorCoordinator(
            IAiBeautifyHtmlEditorSession session,
            IAiBeautifyEditorMediaService mediaService,
            AiBeautifyPropertyPanelViewModel properties,
            IUiDispatcher uiDispatcher,
            IAiBeautifyEditorDelay? delay = null)
        {
            _session = session ?? throw new ArgumentNullException(nameof(session));
            _mediaService = mediaService ?? throw new ArgumentNullException(nameof(mediaService));
            _properties = properties ?? throw new ArgumentNullException(nameof(properties));
            _uiDispatcher = uiDispatcher ?? throw new ArgumentNullException(nameof(uiDispatcher));
            _delay = delay ?? new AiBeautifyEditorDelay();

            // These subscriptions are removed in Dispose.
            _session.Ready += OnReady;
            _session.SelectionChanged += OnSelectionChanged;
            _session.Failed += OnFailed;
            _properties.EditingSelectionChanged += OnEditingSelectionChanged;
            _properties.FlushTextRequested += OnFlushTextRequested;
        }

        /// <summary>表示编辑器会话是否已经激活。</summary>
        public bool IsActive
        {
            get
            {
                lock (_stateGate)
                {
                    return _isActive;
                }
            }
        }

        /// <summary>根据当前真实会话 ID 刷新激活状态。</summary>
        public void ActivateCurrentSession()
        {
            lock (_stateGate)
            {
                // Activation requires page assets set by SetPageContext. SetPageContext does not
                // activate by itself, so if Ready fired first, activation waits until this method
                // is called again.
                if (_disposed || _pageAssets is null ||
                    !_session.HasActiveEditor || string.IsNullOrWhiteSpace(_session.SessionId))
                {
                    return;
                }

                // Repeating activation for the session that is already active does nothing, so the
                // version is not bumped and in-flight snapshots stay valid.
                if (_isActive &&
                    string.Equals(_sessionId, _session.SessionId, StringComparison.Ordinal))
                {
                    return;
                }

                _sessionId = _session.SessionId;
                _isActive = true;
                // The bump invalidates every snapshot taken under the previous session.
                _contextVersion++;
                NLogHelper.LogInfo(
                    LogModuleType.Program,
                    $"{LogPrefix} HTML 编辑器会话已激活 session={_sessionId} page={_pageAssets.PageUuid}");
            }
        }

        /// <summary>编辑器命令失败事件。</summary>
        public event EventHandler<AiBeautifyEditorCommandFailedEventArgs>? CommandFailed;

        /// <summary>切换页面或画布时发布新的编辑器上下文。</summary>
        /// <param name="pageAssets">当前页面媒体和包目录根。</param>
        /// <param name="canvasWidth">当前画布宽度，用于默认放置点。</param>
        /// <param name="canvasHeight">当前画布高度，用于默认放置点。</param>
        public void SetPageContext(
            AiBeautifyEditorPageAssets pageAssets,
            double canvasWidth = 0,
            double canvasHeight = 0)
        {
            ArgumentNullException.ThrowIfNull(pageAssets);
            CancellationTokenSource? cancelled;
            lock (_stateGate)
            {
                ThrowIfDisposed();
                // The old source is swapped out under the lock but cancelled only after the lock
                // is released, so cancellation callbacks never run while the state gate is held.
                cancelled = _contextCts;
                _contextCts = CancellationTokenSource.CreateLinkedTokenSource(_lifetimeCts.Token);
                _pageAssets = pageAssets;
                _canvasWidth = canvasWidth;
                _canvasHeight = canvasHeight;
                // Clearing the session makes every command return EDITOR_NOT_ACTIVE until the next
                // activation on the new page.
                _sessionId = null;
                _isActive = false;
                _contextVersion++;
            }

            cancelled?.Cancel();
            cancelled?.Dispose();
            CancelDebounce();
            // The view model is updated on the UI thread: it gets the new page roots and an empty
            // selection.
            _uiDispatcher.Post(() =>
            {
                _properties.SetPageRoot(pageAssets.PageDirectory, pageAssets.ResourceRoot);
                _properties.ApplyConfirmedSelection(AiBeautifyEditorSelection.None);
            });
        }

        /// <summary>停用当前页面上下文并清空编辑选区。</summary>
        public void Deactivate()
        {
            CancellationTokenSource? cancelled;
            lock (_stateGate)
            {
                // Unlike SetPageContext, which throws after disposal, a disposed coordinator
                // simply ignores this call.
                if (_disposed)
                {
                    return;
                }
                cancelled = _contextCts;
                _contextCts = null;
                _pageAssets = null;
                _sessionId = null;
                _isActive = false;
                _contextVersion++;
            }

            cancelled?.Cancel();
            cancelled?.Dispose();
            CancelDebounce();
            _uiDispatcher.Post(() =>
            {
                _properties.SetPageRoot(null, null);
                _properties.ApplyConfirmedSelection(AiBeautifyEditorSelection.None);
            });
        }

        /// <summary>复制图片并将松手位置转换为编辑器放置方式。</summary>
        public async Task<HtmlEditorCommandResult> AddImageAsync(
            string sourcePath,
            string displayName,
            double width,
            double height,
            HtmlEditorPlacement placement,
            CancellationToken cancellationToken,
            string? mediaDropRequestId = null)
        {
            var context = CaptureContext();
            if (context is null)
            {
                return Failure("EDITOR_NOT_ACTIVE");
            }

            try
            {
                // The copy and the send are cancelled either by the caller or by a page or session
                // change through the context token.
                using var linked = CancellationTokenSource.CreateLinkedTokenSource(context.Token, cancellationToken);
                var asset = await _mediaService.CopyImageAsync(
                    context.PageAssets, sourcePath, linked.Token).ConfigureAwait(false);
                // Copying can take a while; if the context changed meanwhile, the result is
                // dropped quietly without raising CommandFailed.
                if (!IsCurrent(context))
                {
                    return Failure("STALE_CONTEXT");
                }
                // Caller-supplied sizes are used when both are positive; otherwise the missing
                // sides are read from the image file.
                if (!TryResolveImageDimensions(sourcePath, ref width, ref height))
                {
                    return NotifyCommandFailure(Failure(
                        "IMAGE_DIMENSIONS_INVALID",
                        "无法读取图片尺寸，暂时不能添加该图片。"));
                }
                (width, height) = FitWithinCanvas(width, height);
                var payload = CreatePlacementPayload(placement);
                payload["src"] = asset.RelativePath;
                payload["displayName"] = displayName;
                payload["width"] = width;
                payload["height"] = height;
                // No element id is expected, so adding does not depend on what is currently
                // selected.
                return await SendCommandAsync(
                    context,
                    new HtmlEditorCommand("addImage", payload) { RequestId = mediaDropRequestId },
                    null,
                    linked.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Cancellation is returned without raising CommandFailed.
                return Failure("CANCELED");
            }
            catch (Exception ex)
            {
                // Other exceptions, such as a failed copy, are logged and reported as
                // MEDIA_COPY_FAILED.
                NLogHelper.LogError(LogModuleType.AiBeautify, $"{LogPrefix} 复制新增图片失败。", ex);
                return NotifyCommandFailure(Failure("MEDIA_COPY_FAILED", ex.Message));
            }
        }

        /// <summary>
        /// For a default placement the element is centred on the canvas, falling back to 1920x1080
        /// (x=960, y=540) when the canvas size is unknown. Other placements forward the drop point
        /// together with the viewport size it was measured in.
        /// </summary>
        private Dictionary<string, object?> CreatePlacementPayload(HtmlEditorPlacement placement)
        {
            var payload = new Dictionary<string, object?>();
            if (placement.Kind == HtmlEditorPlacementKind.Default)
            {
                var width = _canvasWidth > 0 ? _canvasWidth : 1920;
                var height = _canvasHeight > 0 ? _canvasHeight : 1080;
                payload["x"] = width / 2;
                payload["y"] = height / 2;
                return payload;
            }

            payload["x"] = placement.ViewportX;
            payload["y"] = placement.ViewportY;
            payload["viewportWidth"] = placement.ViewportWidth;
            payload["viewportHeight"] = placement.ViewportHeight;
            return payload;
        }

        /// <summary>
        /// Caps the image at half the canvas, or at 320x240 when the canvas size is unknown. The
        /// scale never exceeds 1, so images only shrink. Example: on a 1920x1080 canvas, a
        /// 4000x1000 image gets limits of 960x540 and a scale of min(0.24, 0.54) = 0.24, which
        /// gives 960x240. Each side is rounded and kept at 1 or more.
        /// </summary>
        private (double Width, double Height) FitWithinCanvas(double width, double height)
        {
            var maxWidth = _canvasWidth > 0 ? _canvasWidth / 2 : 320;
            var maxHeight = _canvasHeight > 0 ? _canvasHeight / 2 : 240;
            var scale = Math.Min(1, Math.Min(maxWidth / width, maxHeight / height));
            return (Math.Max(1, Math.Round(width * scale)), Math.Max(1, Math.Round(height * scale)));
        }

        /// <summary>
        /// Fills each side that is not positive on its own. For example, a width of 300 and a
        /// height of 0 with a 1200x800 file give 300x800. If reading fails, the warning is logged
        /// and the result is false, because at least one side is still not positive.
        /// </summary>
        private static bool TryResolveImageDimensions(string sourcePath, ref double width, ref double height)
        {
            if (width > 0 && height > 0)
            {
                return true;
            }
            try
            {
                var (sourceWidth, sourceHeight) = ImageHelper.GetIntResolution(sourcePath);
                if (width <= 0)
                {
                    width = sourceWidth;
                }
                if (height <= 0)
                {
                    height = sourceHeight;
                }
            }
            catch (Exception ex)
            {
                NLogHelper.LogWarn(
                    LogModuleType.AiBeautify,
                    $"{LogPrefix}读取图片尺寸失败 source={sourcePath} message={ex.Message}");
            }
            return width > 0 && height > 0;
        }

        /// <summary>发送新增文本命令。</summary>
        public Task<HtmlEditorCommandResult> AddTextAsync(
            string text,
            string fontFamily,
            double fontSize,
            string textColor,
            HtmlEditorPlacement placement,
            CancellationToken cancellationToken,
            string? mediaDropRequestId = null)
        {
            // This method has no awaits of its own, so it returns the SendCommandAsync task
            // directly and uses the same placement rules as adding an image.
            var context = CaptureContext();
            if (context is null)
            {
                return Task.FromResult(Failure("EDITOR_NOT_ACTIVE"));
            }
            var payload = CreatePlacementPayload(placement);
            payload["text"] = text;
            payload["fontFamily"] = fontFamily;
            payload["fontSize"] = fontSize;
            payload["textColor"] = textColor;
            return SendCommandAsync(
                context,
                new HtmlEditorCommand("addText", payload) { RequestId = mediaDropRequestId },
                null,
                cancellationToken);
        }

        /// <summary>复制新图片资源并更新当前已选图片，保留原位置和尺寸。</summary>
        public async Task<HtmlEditorCommandResult> ReplaceSelectedImageAsync(
            string sourcePath,
            string displayName,
            CancellationToken cancellationToken)
        {
            var context = CaptureContext();
            // Uses the selection the editor last confirmed, not the one being edited in the panel.
            var selection = _properties.ConfirmedSelection;
            if (context is null || selection.ElementType != AiBeautifyEditorElementType.Image || string.IsNullOrWhiteSpace(selection.ElementId))
            {
                return Failure("IMAGE_NOT_SELECTED");
            }

            await _uiDispatcher.InvokeAsync(
                () => _properties.SetReplacing(true),
                cancellationToken: cancellationToken).ConfigureAwait(false);
            try
            {
                using var linked = CancellationTokenSource.CreateLinkedTokenSource(context.Token, cancellationToken);
                var asset = await _mediaService.CopyImageAsync(
                    context.PageAssets, sourcePath, linked.Token).ConfigureAwait(false);
                // The expected element id makes SendCommandAsync return STALE_CONTEXT if the
                // panel's editing selection has moved to another element in the meantime.
                var result = await SendCommandAsync(
                    context,
                    new HtmlEditorCommand("update", new
                    {
                        elementId = selection.ElementId,
                        src = asset.RelativePath,
                        displayName,
                        elementType = "image"
                    }),
                    selection.ElementId,
                    linked.Token).ConfigureAwait(false);
                // Any unsuccessful result, including cancelled and stale ones, restores the
                // panel's editing selection.
                if (!result.Success)
                {
                    await _uiDispatcher.InvokeAsync(
                        _properties.RollbackEditingSelection,
                        cancellationToken: CancellationToken.None).ConfigureAwait(false);
                }
                return result;
            }
            catch (OperationCanceledException)
            {
                // Cancellation from the copy skips the rollback; the finally block still clears
                // the replacing flag.
                return Failure("CANCELED");
            }
            catch (Exception ex)
            {
                NLogHelper.LogError(LogModuleType.AiBeautify, $"{LogPrefix} 替换图片失败。", ex);
                await _uiDispatcher.InvokeAsync(
                    _properties.RollbackEditingSelection,
                    cancellationToken: CancellationToken.None).ConfigureAwait(false);
                return NotifyCommandFailure(Failure("MEDIA_COPY_FAILED", ex.Message));
            }
            finally
            {
                // CancellationToken.None is used so the flag is cleared even after the caller has
                // cancelled.
                await _uiDispatcher.InvokeAsync(
                    () => _properties.SetReplacing(false),
                    cancellationToken: CancellationToken.None).ConfigureAwait(false);
            }
        }

        /// <summary>删除当前已选元素。</summary>
        public async Task<HtmlEditorCommandResult> DeleteSelectedAsync(CancellationToken cancellationToken)
        {
            var context = CaptureContext();
            var elementId = _properties.ConfirmedSelection.ElementId;
            if (context is null || string.IsNullOrWhiteSpace(elementId))
            {
                return Failure("ELEMENT_NOT_SELECTED");
            }

            // Like SetReplacing above, the deleting flag is set on the UI thread before sending
            // and cleared in finally whatever the outcome.
            await _uiDispatcher.InvokeAsync(
                () => _properties.SetDeleting(true),
                cancellationToken: cancellationToken).ConfigureAwait(false);
            try
            {
                return await SendCommandAsync(
                    context,
                    new HtmlEditorCommand("delete", new { elementId }),
                    elementId,
                    cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                await _uiDispatcher.InvokeAsync(
                    () => _properties.SetDeleting(false),
                    cancellationToken: CancellationToken.None).ConfigureAwait(false);
            }
        }

        /// <summary>立即发送尚未发送的编辑属性文本，供失焦等确认边界调用。</summary>
        public Task FlushPendingTextUpdateAsync()
        {
            // Drops any pending debounced send and sends the current editing text at once, with no
            // cancellation token. The task is recorded so WhenIdleAsync can wait for it.
            CancelDebounce();
            var work = SendEditingTextAsync(CancellationToken.None);
            SetPendingWork(work);
            return work;
        }

        /// <summary>等待后台发出的编辑器属性提交全部完成。</summary>
        public Task WhenIdleAsync()
        {
            // Returns only the most recently recorded task; a task replaced by a newer one is not
            // included.
            lock (_stateGate)
            {
                return _pendingWork;
            }
        }

        /// <summary>
        /// Marks the object disposed, removes the handlers, then cancels before disposing, so
        /// linked tokens still observe the cancellation.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }
            _disposed = true;
            _session.Ready -= OnReady;
            _session.SelectionChanged -= OnSelectionChanged;
            _session.Failed -= OnFailed;
            _properties.EditingSelectionChanged -= OnEditingSelectionChanged;
            _properties.FlushTextRequested -= OnFlushTextRequested;
            _lifetimeCts.Cancel();
            _contextCts?.Cancel();
            CancelDebounce();
            _contextCts?.Dispose();
            _lifetimeCts.Dispose();
        }

        private void OnReady(object? sender, EventArgs e)
        {
            ActivateCurrentSession();
        }

        private void OnFailed(object? sender, HtmlEditorLoadResult e)
        {
            Deactivate();
        }

        private void OnSelectionChanged(object? sender, RtPreviewCefEvent editorEvent)
        {
            // Ignores events from other sessions, events without data and data that
            // AiBeautifyEditorSelection.TryParse rejects.
            var context = CaptureContext();
            if (context is null || !string.Equals(editorEvent.SessionId, context.SessionId, StringComparison.Ordinal) ||
                editorEvent.Data is not { } data ||
                !AiBeautifyEditorSelection.TryParse(data, out var selection))
            {
                return;
            }

            // Drops any pending debounced text so it is not sent on top of the selection the
            // editor just reported.
            CancelDebounce();
            _uiDispatcher.Post(() =>
            {
                // Posted work runs later, so the context is checked again on the UI thread before
                // the selection is applied.
                if (IsCurrent(context))
                {
                    _properties.ApplyConfirmedSelection(selection);
                }
            });
        }

        /// <summary>
        /// An async void event handler, so every exception is caught here and none escapes to the
        /// caller's synchronization context.
        /// </summary>
        private async void OnEditingSelectionChanged(object? sender, AiBeautifyPropertyChangedEventArgs e)
        {
            try
            {
                // 下拉和颜色选择已经是一次明确提交，也不能被同一选区的 timer 覆盖为过期上下文。
                if (e.Kind is AiBeautifyPropertyChangeKind.FontFamily or AiBeautifyPropertyChangeKind.TextColor)
                {
                    CancelDebounce();
                    // A font family change also asks for the selected font file to be copied into
                    // the page assets.
                    var selectionWork = SendEditingTextAsync(
                        _lifetimeCts.Token,
                        e.Kind == AiBeautifyPropertyChangeKind.FontFamily);
                    SetPendingWork(selectionWork);
                    await selectionWork.ConfigureAwait(false);
                    return;
                }

                // Any other kind of change replaces and cancels the previous debounce source, so
                // within the window only the last change is sent.
                var cancellation = ReplaceDebounceToken();
                var work = DebounceTextUpdateAsync(cancellation.Token);
                SetPendingWork(work);
                await work.ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                NLogHelper.LogError(LogModuleType.AiBeautify, $"{LogPrefix} 文本属性提交失败。", ex);
            }
        }

        /// <summary>
        /// An async void handler as well; a failed flush is logged instead of thrown.
        /// </summary>
        private async void OnFlushTextRequested(object? sender, EventArgs e)
        {
            try
            {
                await FlushPendingTextUpdateAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                NLogHelper.LogError(LogModuleType.AiBeautify, $"{LogPrefix} 文本失焦提交失败。", ex);
            }
        }

        /// <summary>
        /// A cancellation during the delay throws before anything is sent.
        /// </summary>
        private async Task DebounceTextUpdateAsync(CancellationToken cancellationToken)
        {
            await _delay.DelayAsync(TextDebounceDelay, cancellationToken).ConfigureAwait(false);
            await SendEditingTextAsync(cancellationToken).ConfigureAwait(false);
        }

        private async Task SendEditingTextAsync(
            CancellationToken cancellationToken,
            bool copySelectedFont = false)
        {
            var context = CaptureContext();
            var selection = _properties.EditingSelection;
            // Only a text element with an id, a font family, a positive font size and a color is
            // sent; in every other case nothing happens.
            if (context is null || selection.ElementType != AiBeautifyEditorElementType.Text ||
                string.IsNullOrWhiteSpace(selection.ElementId) ||
                string.IsNullOrWhiteSpace(selection.FontFamily) ||
                selection.FontSize is not > 0 ||
                string.IsNullOrWhiteSpace(selection.TextColor))
            {
                return;
            }
            // An editing selection equal to the confirmed one has nothing new to send.
            if (selection == _properties.ConfirmedSelection)
            {
                return;
            }
            string? sourceFontPath = null;
            // The font file is copied only for font family changes; its relative path is sent as
            // sourceFont, and sourceFont is null otherwise.
            if (copySelectedFont)
            {
                var selectedFontPath = _properties.GetFontPath(selection.FontFamily);
                if (!string.IsNullOrWhiteSpace(selectedFontPath))
                {
                    var assetFont = await _mediaService.CopyFontAsync(
                        context.PageAssets, selectedFontPath, cancellationToken).ConfigureAwait(false);
                    sourceFontPath = assetFont.RelativePath;
                }
            }
            var result = await SendCommandAsync(
                context,
                new HtmlEditorCommand("update", new
                {
                    elementId = selection.ElementId,
                    text = selection.Text ?? string.Empty,
                    fontFamily = selection.FontFamily,
                    fontSize = selection.FontSize.Value,
                    color = selection.TextColor,
                    sourceFont = sourceFontPath,
                    elementType = "text"
                }),
                selection.ElementId,
                cancellationToken).ConfigureAwait(false);
            // The outcome is applied only if the context and the edited element are unchanged.
            // Success confirms the edit, a CANCELED result leaves the panel as it is, and any
            // other failure rolls it back.
            await _uiDispatcher.InvokeAsync(() =>
            {
                if (!IsCurrent(context) || _properties.EditingSelection.ElementId != selection.ElementId)
                {
                    return;
                }
                if (result.Success)
                {
                    _properties.ConfirmEditingSelection();
                }
                else if (result.ErrorCode != "CANCELED")
                {
                    _properties.RollbackEditingSelection();
                }
            }, cancellationToken: CancellationToken.None).ConfigureAwait(false);
        }

        /// <summary>
        /// Sends one command while holding the command gate. The context is checked before sending,
        /// including the expected element id when one is given, and again after the reply. A reply
        /// that arrives after a context change is turned into STALE_CONTEXT.
        /// </summary>
        private async Task<HtmlEditorCommandResult> SendCommandAsync(
            EditorContextSnapshot context,
            HtmlEditorCommand command,
            string? expectedElementId,
            CancellationToken cancellationToken)
        {
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(context.Token, cancellationToken);
            try
            {
                // If the wait is cancelled, the gate was never entered, so that path returns
                // before the finally block that releases it.
                await _commandGate.WaitAsync(linked.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return Failure("CANCELED");
            }
            try
            {
                // Because && binds tighter than ||, the element check applies only when an
                // expected id is given.
                if (!IsCurrent(context) || expectedElementId is not null && _properties.EditingSelection.ElementId != expectedElementId)
                {
                    return Failure("STALE_CONTEXT");
                }
                var result = await _session.SendCommandAsync(command, linked.Token).ConfigureAwait(false);
                var published = IsCurrent(context) ? result : Failure("STALE_CONTEXT");
                return NotifyCommandFailure(published);
            }
            catch (OperationCanceledException)
            {
                return Failure("CANCELED");
            }
            catch (Exception ex)
            {
                NLogHelper.LogError(
                    LogModuleType.AiBeautify,
                    $"{LogPrefix} HTML 编辑器命令失败，命令：{command.Name}。",
                    ex);
                return NotifyCommandFailure(Failure("COMMAND_FAILED", ex.Message));
            }
            finally
            {
                _commandGate.Release();
            }
        }

        /// <summary>
        /// Returns null unless the coordinator is undisposed and active and has page assets, a
        /// context source and a session id. Callers treat null as "editor not active".
        /// </summary>
        private EditorContextSnapshot? CaptureContext()
        {
            lock (_stateGate)
            {
                if (_disposed || !_isActive || _pageAssets is null || _contextCts is null ||
                    string.IsNullOrWhiteSpace(_sessionId))
                {
                    return null;
                }
                return new EditorContextSnapshot(
                    _contextVersion,
                    _pageAssets,
                    _sessionId,
                    _contextCts.Token);
            }
        }

        /// <summary>
        /// Also compares the session's live SessionId, so a reloaded editor with a new session
        /// invalidates snapshots even before ActivateCurrentSession runs. Page assets must be the
        /// same instance, not just equal values.
        /// </summary>
        private bool IsCurrent(EditorContextSnapshot context)
        {
            lock (_stateGate)
            {
                return !_disposed && _isActive &&
                    _contextVersion == context.Version &&
                    ReferenceEquals(_pageAssets, context.PageAssets) &&
                    string.Equals(_sessionId, context.SessionId, StringComparison.Ordinal) &&
                    string.Equals(_session.SessionId, context.SessionId, StringComparison.Ordinal);
            }
        }

        private sealed record EditorContextSnapshot(
            long Version,
            AiBeautifyEditorPageAssets PageAssets,
            string SessionId,
            CancellationToken Token);

        /// <summary>
        /// CANCELED and STALE_CONTEXT results stay silent; other failures raise CommandFailed on
        /// the UI thread. The result itself is returned unchanged so calls can be chained.
        /// </summary>
        private HtmlEditorCommandResult NotifyCommandFailure(HtmlEditorCommandResult result)
        {
            if (!result.Success &&
                result.ErrorCode is not ("CANCELED" or "STALE_CONTEXT"))
            {
                _uiDispatcher.Post(() => CommandFailed?.Invoke(this,
                    new AiBeautifyEditorCommandFailedEventArgs(result)));
            }
            return result;
        }

        /// <summary>
        /// Links the new source to the lifetime token and to the current context token, falling
        /// back to the lifetime token when there is no context. The atomic exchange hands back the
        /// previous source, which is then cancelled and disposed.
        /// </summary>
        private CancellationTokenSource ReplaceDebounceToken()
        {
            CancellationToken contextToken;
            lock (_stateGate)
            {
                contextToken = _contextCts?.Token ?? _lifetimeCts.Token;
            }
            var source = CancellationTokenSource.CreateLinkedTokenSource(
                _lifetimeCts.Token, contextToken);
            var previous = Interlocked.Exchange(ref _debounceCts, source);
            previous?.Cancel();
            previous?.Dispose();
            return source;
        }

        private void CancelDebounce()
        {
            // The atomic exchange ensures that each source is cancelled and disposed by only one
            // caller.
            var previous = Interlocked.Exchange(ref _debounceCts, null);
            previous?.Cancel();
            previous?.Dispose();
        }

        private void SetPendingWork(Task task)
        {
            lock (_stateGate)
            {
                _pendingWork = task;
            }
        }

        private void ThrowIfDisposed()
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
        }

        /// <summary>
        /// Builds an unsuccessful result with the given code and optional message; the last field
        /// is null.
        /// </summary>
        private static HtmlEditorCommandResult Failure(
            string errorCode,
            string? errorMessage = null)
        {
            return new HtmlEditorCommandResult(false, errorCode, errorMessage, null);
        }
    }
}
