/*
 * Routes editor drops to the coordinator. While the coordinator is active, data carrying a valid
 * editor payload is accepted, and the drop adds an image or a text element at the drop point.
 * Parsing is shared with AiBeautifyEditorDragHandler.TryGetPayload, so both the custom format and
 * Unicode-text JSON are accepted. Failed drops are logged by error code, not thrown.
 */
using System;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Brireria.Base.Log;
using Brireria.UI.Program.AiBeautify.Editor;

namespace Brireria.UI.Program.Helper
{
    public sealed class AiBeautifyEditorDropInterceptor : IRenderDropInterceptor
    {
        private readonly AiBeautifyEditorCoordinator _coordinator;

        public AiBeautifyEditorDropInterceptor(AiBeautifyEditorCoordinator coordinator)
        {
            _coordinator = coordinator ?? throw new ArgumentNullException(nameof(coordinator));
        }

        /// <summary>
        /// Checks both that the coordinator is active and that the payload is valid;
        /// HandleDropAsync parses the payload again on its own.
        /// </summary>
        public bool CanHandle(IDataObject dataObject) =>
            _coordinator.IsActive && TryGetPayload(dataObject, out _);

        public async Task HandleDropAsync(
            IDataObject dataObject,
            Point viewportPoint,
            Size viewportSize,
            CancellationToken cancellationToken)
        {
            if (!TryGetPayload(dataObject, out var payload) || payload is null)
            {
                return;
            }

            // The placement pairs the drop point with the viewport size it was measured in.
            var placement = HtmlEditorPlacement.AtViewport(
                viewportPoint.X,
                viewportPoint.Y,
                viewportSize.Width,
                viewportSize.Height);

            // The when-guards repeat the payload validation. Missing image sizes become 0 and a
            // missing display name becomes empty. Anything failing the guards yields an
            // INVALID_DRAG_PAYLOAD result without calling the coordinator. ConfigureAwait(false)
            // lets the code after the await run off the UI thread.
            HtmlEditorCommandResult result = payload.ElementType switch
            {
                AiBeautifyEditorElementType.Image when !string.IsNullOrWhiteSpace(payload.SourcePath) =>
                    await _coordinator.AddImageAsync(
                        payload.SourcePath,
                        payload.DisplayName ?? string.Empty,
                        payload.Width.GetValueOrDefault(),
                        payload.Height.GetValueOrDefault(),
                        placement,
                        cancellationToken).ConfigureAwait(false),
                AiBeautifyEditorElementType.Text when payload.Text is not null =>
                    await _coordinator.AddTextAsync(
                        payload.Text.Text,
                        payload.Text.FontFamily,
                        payload.Text.FontSize,
                        payload.Text.TextColor,
                        placement,
                        cancellationToken).ConfigureAwait(false),
                _ => new HtmlEditorCommandResult(false, "INVALID_DRAG_PAYLOAD", null, default)
            };
            // A failed result only logs a warning; exceptions from the coordinator, including
            // cancellation, are not caught here.
            if (!result.Success)
            {
                NLogHelper.LogWarn("【AiBeautify】【EditorPanels】编辑器拖放失败：" + result.ErrorCode);
            }
        }

        private static bool TryGetPayload(IDataObject dataObject, out AiBeautifyEditorDragPayload? payload) =>
            AiBeautifyEditorDragHandler.TryGetPayload(dataObject, out payload);
    }
}
