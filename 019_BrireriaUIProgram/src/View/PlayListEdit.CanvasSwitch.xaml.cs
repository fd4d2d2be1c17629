/*
 * Switches the editing canvas to an HTML editor when a page reports Ready, and falls back to the
 * native canvas when that cannot be done. The event is used only if its playlist and page match
 * the current selection. It then takes a numbered load attempt, waits for the previous editor to
 * finish disposing, and loads the page's HTML into the host, retrying transient failures. After
 * every await, the attempt number and selection are checked again, so a stale attempt exits. On
 * success the session is activated and the native previews are disposed. SelectWidgetContainerData
 * just holds two string identifiers.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Brireria.Base.Log;
using Brireria.Bll.Impl.AiBeautify;
using Brireria.Bll.Interface.AiBeautify;
using Brireria.UI.Program.AiBeautify.Editor;
using Brireria.UI.Program.AiCommon;
using Brireria.UI.Program.qt;
using Brireria.UI.Program.ViewModel;

namespace Brireria.UI.Program.View
{
	/// <summary>
	/// PlayListEdit.xaml 的交互逻辑
	/// </summary>
	public partial class PlayListEdit : Brireria.UI.Common.Component.Lifecycle.LifecycleUserControl, System.Windows.Markup.IComponentConnector, System.Windows.Markup.IStyleConnector
	{
		/// <summary>
		/// AI 美化 CEF 编辑器切换页面画布：确认 Ready 事件属于当前页后，
		/// 将页面 HTML 加载到编辑器宿主并接管画布；失败时恢复原生画布。
		/// </summary>
		private async Task SwitchCanvasForPageOnUiAsync(
			Brireria.Bll.Interface.AiBeautify.AiBeautifyTaskProgressEvent progress,
			CancellationToken cancellationToken)
		{
			// The current identifiers are null when no playlist or no scene item is selected.
			string currentPlayListUuid = pLEditVM.PlayListModel?.Uuid;
			string currentSceneUuid = pLEditVM.SelectedSceneListItem?.Uuid.ToString();
			// Ready events for any other playlist or page are only logged.
			if (!UuidEquals(progress.PlayListUuid, currentPlayListUuid) || !UuidEquals(progress.PageUuid, currentSceneUuid))
			{
				NLogHelper.LogInfo(LogModuleType.AiBeautify,
					$"【AiBeautify】【HtmlEditor】忽略非当前页 Ready pl={progress.PlayListUuid} page={progress.PageUuid} currentPl={currentPlayListUuid} currentPage={currentSceneUuid}");
				return;
			}

			// Later calls to IsCurrentAiBeautifyEditorLoadAttempt compare against this number, so
			// a newer attempt makes this one give up at its next check.
			long loadAttempt = pLEditVM.BeginAiBeautifyEditorLoadAttempt();
			_currentHtmlEditorLoadAttempt = loadAttempt;
			// 等待旧页编辑器释放完成，避免与本次宿主准备并发
			await _htmlEditorDisposalTask.WaitAsync(cancellationToken).ConfigureAwait(true);
			// The selection or lifecycle may have changed during the wait; in that case this
			// attempt returns without restoring anything.
			if (cancellationToken.IsCancellationRequested || _htmlEditorLifecycle.IsCancellationRequested
				|| !pLEditVM.IsCurrentAiBeautifyEditorLoadAttempt(loadAttempt)
				|| !UuidEquals(progress.PlayListUuid, pLEditVM.PlayListModel?.Uuid)
				|| !UuidEquals(progress.PageUuid, pLEditVM.SelectedSceneListItem?.Uuid.ToString()))
			{
				return;
			}

			IAiBeautifyEditorAssetService assetService = _aiBeautifyRuntimeServices?.EditorAssets;
			AiBeautifyHtmlEditorHost host = EnsureHtmlEditorHost();
			// If a dependency or the native window id is missing, the native canvas for this
			// attempt is restored instead of loading.
			if (assetService == null || host == null || pLEditVM.PlayListModel == null || string.IsNullOrWhiteSpace(_winIdString))
			{
				NLogHelper.LogWarn(LogModuleType.AiBeautify, "【AiBeautify】【HtmlEditor】Ready 时编辑器依赖或 native 窗口尚未就绪");
				RestoreCurrentNativeCanvas(loadAttempt);
				return;
			}

			try
			{
				AiBeautifyEditorPageAssets pageAssets = assetService.GetPageAssets(progress.PlayListUuid, progress.PageUuid);
				// Without index.html there is nothing to load, so the native canvas comes back.
				if (!File.Exists(pageAssets.IndexHtmlPath))
				{
					NLogHelper.LogWarn(LogModuleType.AiBeautify,
						$"【AiBeautify】【HtmlEditor】Ready 页面缺少 index.html path={pageAssets.IndexHtmlPath}");
					RestoreCurrentNativeCanvas(loadAttempt);
					return;
				}
				if (!EnsureAiEditorPanelInfrastructure(host))
				{
					NLogHelper.LogWarn(LogModuleType.AiBeautify, "【AiBeautify】【EditorPanels】专用面板依赖尚未就绪");
					RestoreCurrentNativeCanvas(loadAttempt);
					return;
				}

				// The coordinator receives the page assets and playlist size before the host loads
				// the page.
				_aiEditorCoordinator.SetPageContext(
					pageAssets,
					pLEditVM.PlayListModel.Width,
					pLEditVM.PlayListModel.Height);

				// Width and height are raised to at least 1, so a size of 0 is passed as 1.
				var loadContext = new HtmlEditorPageContext(
					pageAssets.PlayListUuid,
					pageAssets.PageUuid,
					pageAssets.PageDirectory,
					pageAssets.ResourceRoot,
					pageAssets.IndexHtmlPath,
					pageAssets.IndexShowHtmlPath,
					_winIdString,
					(int)Math.Max(1, pLEditVM.PlayListModel.Width),
					(int)Math.Max(1, pLEditVM.PlayListModel.Height));

				// 首次 CEF frame 前没有原生预览层，加载期间挂载遮罩
				bool showFirstLoadCover = !_cefFirstHtmlLoadSeen
					&& pLEditVM.AiOverlayState.Mode == AiOverlayMode.Hidden;
				// The cover is shown only before the first successful load and only when no other
				// overlay mode is active.
				if (showFirstLoadCover)
				{
					EnsureAiOverlayMounted();
					pLEditVM.SetOverlayBusy(true);
					pLEditVM.AiOverlayState.Mode = AiOverlayMode.LoadingResult;
				}

				HtmlEditorLoadResult loadResult;
				// The font wait is inside the try so a cancelled or failed wait also clears the cover.
				try
				{
					// 加载编辑器页面前确保页面字体就绪
					await AiBeautifyBootstrapper.EnsurePageFontsAsync(pageAssets.IndexHtmlPath, cancellationToken).ConfigureAwait(true);

					int loadRetryCount = 0;
					// This gives at most three LoadAsync calls: transient failures log retry 1/2,
					// then 2/2, and the third failure stops at loadRetryCount >= 2. The loop also
					// stops on success, a non-transient code, cancellation, a superseded attempt
					// or a changed selection.
					do
					{
						loadResult = await host.LoadAsync(loadContext, cancellationToken).ConfigureAwait(true);
						if (loadResult.Success
							|| loadRetryCount >= 2
							|| !IsTransientHtmlLoadFailure(loadResult.ErrorCode)
							|| cancellationToken.IsCancellationRequested
							|| _htmlEditorLifecycle.IsCancellationRequested
							|| !pLEditVM.IsCurrentAiBeautifyEditorLoadAttempt(loadAttempt)
							|| !UuidEquals(progress.PlayListUuid, pLEditVM.PlayListModel?.Uuid)
							|| !UuidEquals(progress.PageUuid, pLEditVM.SelectedSceneListItem?.Uuid.ToString()))
						{
							break;
						}

						NLogHelper.LogWarn(LogModuleType.AiBeautify,
							$"【AiBeautify】【HtmlEditor】激活瞬态失败将重试 " +
							$"code={loadResult.ErrorCode} retry={loadRetryCount + 1}/2");
						// A cancelled delay throws OperationCanceledException, which the outer
						// catch handles.
						await Task.Delay(HtmlLoadRetryDelayMs, cancellationToken).ConfigureAwait(true);
						loadRetryCount++;
					}
					while (true);
				}
				finally
				{
					// The cover is cleared only if the mode is still LoadingResult, so a mode set
					// elsewhere during the load is left alone.
					if (showFirstLoadCover && pLEditVM.AiOverlayState.Mode == AiOverlayMode.LoadingResult)
					{
						pLEditVM.AiOverlayState.Mode = AiOverlayMode.Hidden;
						pLEditVM.SetOverlayBusy(false);
					}
				}

				var success = loadResult.Success;
				if (success)
				{
					// The flag is set on any success, even if this attempt is dropped below, so
					// later loads skip the cover.
					_cefFirstHtmlLoadSeen = true;
				}
				// A superseded or cancelled attempt returns without restoring, leaving the canvas
				// to whoever owns it now.
				if (cancellationToken.IsCancellationRequested || _htmlEditorLifecycle.IsCancellationRequested
					|| !pLEditVM.IsCurrentAiBeautifyEditorLoadAttempt(loadAttempt))
				{
					return;
				}

				if (!success)
				{
					NLogHelper.LogError(LogModuleType.AiBeautify,
						$"【AiBeautify】【HtmlEditor】切换 HTML 画布失败（重试耗尽或非瞬态）code={loadResult.ErrorCode} message={loadResult.ErrorMessage}",
						new InvalidOperationException($"HtmlEditor load failed: {loadResult.ErrorCode}"));
					RestoreCurrentNativeCanvas(loadAttempt);
					return;
				}

				// Only the page is checked again here. If it changed during the load, the freshly
				// activated canvas is destroyed with no token so the cleanup cannot be cancelled.
				if (!UuidEquals(progress.PageUuid, pLEditVM.SelectedSceneListItem?.Uuid.ToString()))
				{
					// 加载期间已切页：释放刚激活的 CEF 画布并恢复原生画布
					await host.DestroyAsync(true, CancellationToken.None).ConfigureAwait(true);
					RestoreCurrentNativeCanvas(loadAttempt);
					return;
				}

				// The session is activated first, then the playlist is recorded, then the native
				// previews are disposed, and then the panels switch to editor mode.
				_aiEditorCoordinator.ActivateCurrentSession();
				_htmlEditorPlayListUuid = pageAssets.PlayListUuid;
				// 进入 AI 美化编辑器时销毁节目/预览原生编辑器
				PreviewManager.Instance.DisposeAll();
				NLogHelper.LogInfo(LogModuleType.AiBeautify, "【AiBeautify】【HtmlEditor】CEF 编辑器接管画布，已销毁普通节目原生编辑器");
				// 编辑器已就绪，切换为专用编辑面板
				pLEditVM.SetAiBeautifyEditorPanelMode(true);
				// 记录当前页已被查看
				PlayListEditViewModel.MarkAiBeautifyPageViewed(progress.PlayListUuid, progress.PageUuid);
				await MarkSessionDirtyIfPageImageMissingAsync(host, progress.PlayListUuid, progress.PageUuid, CancellationToken.None).ConfigureAwait(true);

				// Selects the first property tab and refreshes the watermark for the new page.
				pLEditVM.SelectedPropertySettingIndex = 0;
				RefreshAiWatermark();
			}
			catch (OperationCanceledException)
			{
				// Cancellation is only logged; the native canvas is not restored.
				NLogHelper.LogInfo(LogModuleType.AiBeautify, "【AiBeautify】【HtmlEditor】Ready 画布切换已取消");
			}
			catch (Exception ex)
			{
				NLogHelper.LogError(LogModuleType.AiBeautify, "【AiBeautify】【HtmlEditor】Ready 画布切换异常", ex);
				// Other errors restore the native canvas only while this attempt is still current
				// and the lifecycle is not cancelled.
				if (pLEditVM.IsCurrentAiBeautifyEditorLoadAttempt(loadAttempt) && !_htmlEditorLifecycle.IsCancellationRequested)
				{
					RestoreCurrentNativeCanvas(loadAttempt);
				}
			}
		}
	}

	/// <summary>
	/// Holds a container id and a widget id as plain strings.
	/// </summary>
	internal class SelectWidgetContainerData
	{
		public string widgetContainerId { get; set; }

		public string widgetId { get; set; }
	}
}
