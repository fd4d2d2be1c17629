/*
 * Runs a paged template list in a bottom tab and applies a chosen template to the current page of
 * a canvas host's play list. Card size, action-button layout and column count follow the
 * orientation resolved from the host's canvas width and height. List loads are keyed on that
 * orientation and the cloud language tag, wait until the canvas has a size, pass through a 300 ms
 * debounce, and then fetch page after page until the aligner says the rows are filled or the
 * service has no more. Separate load and apply generation counters let results from runs that a
 * newer run has replaced be dropped. The host view is expected to call OnActivated when shown,
 * UpdateViewportWidth on resize, OnScrollNearBottomAsync on scroll and OnUnloaded on teardown.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Microsoft.Practices.Composite.Presentation.Commands;
using Brireria.BLL.Cloud.Template;
using Brireria.Base.Log;
using Brireria.Base.Threading;
using Brireria.Base.Uitls.Models;
using Brireria.Base.Utils.Helper;
using Brireria.UI.Cloud.AIAgent;
using Brireria.UI.Common.Enum;
using Brireria.UI.Common.View;
using Brireria.UI.Device.ViewModel;
using Brireria.UI.Program.Adapter;
using Brireria.UI.Program.Interfaces;
using Brireria.UI.Program.View.Dialog;

namespace Brireria.UI.Program.ViewModel.BottomTab
{
    /// <summary>
    /// Visible list state (login prompt, empty, failed, no-more hint, list) is always set together
    /// through ApplyUiState, so the flags stay consistent with each other.
    /// </summary>
    public sealed class TemplateListControlViewModel : ViewModelBase
    {
        /// <summary>
        /// Card sizes for each orientation: landscape 160x90, portrait 68x120 and square 100x100.
        /// ApplyOrientationLayout copies one pair into CardWidth and CardHeight.
        /// </summary>
        public const double PortraitCardWidth = 68;
        public const double PortraitCardHeight = 120;
        public const double LandscapeCardWidth = 160;
        public const double LandscapeCardHeight = 90;
        public const double SquareCardSize = 100;
        /// <summary>
        /// ItemGap is added to the card width to give ItemSlotWidth, which is the per-column width
        /// used when estimating columns.
        /// </summary>
        public const double ItemGap = 24;
        public const double ItemSideMargin = 12;
        /// <summary>
        /// Landscape and square use these as a left gap between horizontally laid buttons. Portrait
        /// uses the compact value as a top gap because its buttons stack vertically.
        /// </summary>
        public const double LandscapeActionButtonSpacing = 24;
        public const double CompactActionButtonSpacing = 16;

        /// <summary>
        /// The left and right padding are subtracted from the viewport width before columns are
        /// estimated.
        /// </summary>
        public static readonly Thickness DefaultListPadding = new(5, 5, 5, 5);
        public static readonly Thickness DefaultItemMargin = new(12);

        /// <summary>
        /// Each ScheduleReload cancels the pending delay, so a burst of triggers collapses into a
        /// single fetch that starts 300 ms after the last trigger.
        /// </summary>
        private static readonly TimeSpan ReloadDebounce = TimeSpan.FromMilliseconds(300);
        private const int NoMoreHintDurationMs = 3000;

        /// <summary>
        /// The service is used both to fetch list pages and to apply a template. Preview also
        /// receives it.
        /// </summary>
        private readonly ITemplateService _templateService;
        /// <summary>
        /// Supplies canvas size, play list and current scene index. While it is null, orientation
        /// is resolved from 0x0, loading is deferred and apply fails.
        /// </summary>
        private IPlayListCanvasHost? _canvasHost;
        /// <summary>
        /// Token shared by a reload and the load-more calls that follow it. ReloadAsync replaces
        /// it, and LoadMoreAsync recreates it only when it is missing or already cancelled.
        /// </summary>
        private CancellationTokenSource? _loadCts;
        private CancellationTokenSource? _reloadDebounceCts;
        private CancellationTokenSource? _noMoreHintCts;
        private bool _isLoading;
        private double _viewportWidth;
        private bool _showLoginPrompt;
        private bool _showEmpty;
        private bool _showLoadFailed;
        private bool _showNoMore;
        private bool _showList;
        private bool _hasCompletedLoad;
        /// <summary>
        /// Set when OnActivated finds no usable canvas size. TryFlushDeferredLoad clears it once a
        /// size appears, and OnUnloaded clears it as well.
        /// </summary>
        private bool _deferredLoadPending;
        private ICommand? _previewTemplateCommand;
        private ICommand? _applyTemplateCommand;
        private ICommand? _refreshCommand;
        /// <summary>
        /// Incremented only by reset fetches. A fetch run whose captured value no longer matches
        /// stops adding items and leaves IsLoading to the newer run.
        /// </summary>
        private int _loadGeneration;
        /// <summary>
        /// Incremented by each apply. Progress reports, window updates and error reporting from an
        /// older apply are ignored once a newer apply has started.
        /// </summary>
        private int _applyGeneration;
        private CancellationTokenSource? _applyCts;
        /// <summary>
        /// Created and closed only inside dispatcher callbacks. It is cleared to null on close so
        /// the next apply creates a fresh window.
        /// </summary>
        private TipsMessageWindow? _applyProgressWindow;

        /// <summary>
        /// Uses the concrete TemplateService when no service is injected.
        /// </summary>
        public TemplateListControlViewModel()
            : this(new TemplateService())
        {
        }

        /// <summary>
        /// Starts in landscape layout so card size and gap are defined before any canvas host is
        /// attached. Language-change tracking is active from construction.
        /// </summary>
        public TemplateListControlViewModel(ITemplateService templateService)
        {
            _templateService = templateService ?? throw new ArgumentNullException(nameof(templateService));
            Items = new ObservableCollection<TemplateItemViewModel>();
            ApplyOrientationLayout("landscape");
            SubscribeListQueryFactorEvents();
        }

        /// <summary>
        /// Raised from the finally block of a fetch run that is still the current generation.
        /// ListReloadStarted is raised whenever the list is cleared for a fresh load.
        /// </summary>
        public event EventHandler? LoadCycleCompleted;
        public event EventHandler? ListReloadStarted;

        public ObservableCollection<TemplateItemViewModel> Items { get; }

        /// <summary>
        /// One-based page number of the next request. It advances only after a page added items and
        /// the service reported more.
        /// </summary>
        private int _page = 1;
        /// <summary>
        /// Taken from each successful response. It is forced to false after an unauthorized or
        /// failed response, or after a non-empty page whose items were all duplicates.
        /// </summary>
        private bool _hasMore = true;
        private int _columnsPerRow = 4;
        private double _cardWidth = LandscapeCardWidth;
        private double _cardHeight = LandscapeCardHeight;
        private string _statusMessage = string.Empty;
        /// <summary>
        /// _layoutOrientation follows the canvas immediately. _loadedOrientation and
        /// _loadedLanguage hold the query key of the last load that completed, as recorded by
        /// RememberLoadedQueryKey.
        /// </summary>
        private string _layoutOrientation = "landscape";
        private string _loadedOrientation = string.Empty;
        private string _loadedLanguage = string.Empty;
        private bool _isActionsHorizontal = true;
        private Thickness _actionButtonGap = new(LandscapeActionButtonSpacing, 0, 0, 0);
        /// <summary>
        /// The load generation in which the no-more hint last started its timer. ScheduleReload
        /// resets it to -1, which the counter does not reach by incrementing from zero, so the next
        /// hint always shows.
        /// </summary>
        private int _noMoreHintShownGeneration = -1;

        public double CardWidth
        {
            get => _cardWidth;
            private set => SetProperty(ref _cardWidth, value);
        }

        public double CardHeight
        {
            get => _cardHeight;
            private set => SetProperty(ref _cardHeight, value);
        }

        public Thickness ListPadding => DefaultListPadding;
        public Thickness ItemMargin => DefaultItemMargin;

        /// <summary>
        /// Computed property, for example 160 + 24 = 184 in landscape. ApplyOrientationLayout
        /// raises its change notification by hand because no setter exists.
        /// </summary>
        public double ItemSlotWidth => CardWidth + ItemGap;

        public bool IsActionsHorizontal
        {
            get => _isActionsHorizontal;
            private set => SetProperty(ref _isActionsHorizontal, value);
        }

        public Thickness ActionButtonGap
        {
            get => _actionButtonGap;
            private set => SetProperty(ref _actionButtonGap, value);
        }

        /// <summary>
        /// The command objects are created lazily on first access and then reused.
        /// </summary>
        public ICommand PreviewTemplateCommand =>
            _previewTemplateCommand ??= new DelegateCommand<TemplateItemViewModel>(OnPreviewTemplate);

        public ICommand ApplyTemplateCommand =>
            _applyTemplateCommand ??= new DelegateCommand<TemplateItemViewModel>(OnApplyTemplate);

        /// <summary>重试按钮：防抖全量刷新列表。</summary>
        public ICommand RefreshCommand =>
            _refreshCommand ??= new DelegateCommand<object?>(_ => ScheduleReload());

        /// <summary>
        /// Moves the PlayListContextChanged subscription from the old host to the new one. A new
        /// non-null host also refreshes the layout and starts any deferred first load. Setting null
        /// only unsubscribes and keeps the current layout.
        /// </summary>
        public IPlayListCanvasHost? CanvasHost
        {
            get => _canvasHost;
            set
            {
                if (ReferenceEquals(_canvasHost, value))
                {
                    return;
                }

                if (_canvasHost != null)
                {
                    _canvasHost.PlayListContextChanged -= OnPlayListContextChanged;
                }

                _canvasHost = value;

                if (_canvasHost != null)
                {
                    _canvasHost.PlayListContextChanged += OnPlayListContextChanged;
                    RefreshLayoutFromCanvas();
                    TryFlushDeferredLoad("CanvasHost绑定");
                }

                RaisePropertyChanged(nameof(CanvasHost));
            }
        }

        /// <summary>
        /// The setter clamps the value, so an estimate of 0 for a very narrow viewport becomes 1
        /// column.
        /// </summary>
        public int ColumnsPerRow
        {
            get => _columnsPerRow;
            private set => SetProperty(ref _columnsPerRow, Math.Max(1, value));
        }

        public string StatusMessage
        {
            get => _statusMessage;
            private set => SetProperty(ref _statusMessage, value);
        }

        public bool ShowLoginPrompt
        {
            get => _showLoginPrompt;
            private set => SetProperty(ref _showLoginPrompt, value);
        }

        public bool ShowEmpty
        {
            get => _showEmpty;
            private set => SetProperty(ref _showEmpty, value);
        }

        public bool ShowLoadFailed
        {
            get => _showLoadFailed;
            private set => SetProperty(ref _showLoadFailed, value);
        }

        public bool ShowNoMore
        {
            get => _showNoMore;
            private set => SetProperty(ref _showNoMore, value);
        }

        public bool ShowList
        {
            get => _showList;
            private set => SetProperty(ref _showList, value);
        }

        public bool IsLoading
        {
            get => _isLoading;
            private set => SetProperty(ref _isLoading, value);
        }

        /// <summary>
        /// Re-subscribing here is harmless because the subscription is removed before it is added
        /// again. Without a canvas size, the load is deferred until the host reports one. Otherwise
        /// a reload is scheduled only when orientation or language differs from the last completed
        /// load, or when no load has completed yet.
        /// </summary>
        public void OnActivated()
        {
            SubscribeListQueryFactorEvents();
            RefreshLayoutFromCanvas();

            if (!HasValidCanvasSize())
            {
                _deferredLoadPending = true;
                NLogHelper.LogInfo(LogModuleType.CommonLog, "模版列表：画布尺寸未就绪，推迟首次加载");
                return;
            }

            _deferredLoadPending = false;

            if (!HasListQueryKeyChanged() && _hasCompletedLoad)
            {
                return;
            }

            ScheduleReload();
        }

        /// <summary>
        /// Only a change in column count can leave the last row short. In that case, an extra page
        /// is fetched when TemplateListPaginationAligner.NeedsAnotherPage says the current items
        /// need one and no load is running.
        /// </summary>
        public void UpdateViewportWidth(double viewportWidth)
        {
            _viewportWidth = viewportWidth;
            var previousColumns = ColumnsPerRow;
            RecalculateColumns();

            if (ColumnsPerRow == previousColumns)
            {
                return;
            }

            if (Items.Count > 0 &&
                TemplateListPaginationAligner.NeedsAnotherPage(Items.Count, ColumnsPerRow, _hasMore) &&
                !IsLoading)
            {
                _ = LoadMoreAsync();
            }
        }

        private void RecalculateColumns()
        {
            // For example, a 1000-wide viewport gives 1000 - 5 - 5 = 990, which is passed together
            // with the slot width of 184 in landscape.
            var usableWidth = _viewportWidth - DefaultListPadding.Left - DefaultListPadding.Right;
            var columns = TemplateListPaginationAligner.EstimateColumnsPerRow(
                usableWidth,
                ItemSlotWidth);
            ColumnsPerRow = columns;
        }

        /// <summary>画布方向变化时刷新卡片比例与布局（横屏 160×90 / 竖屏 68×120）。</summary>
        public void RefreshLayoutFromCanvas()
        {
            // Without a host, width and height are 0 and the resolver decides the orientation from
            // 0x0.
            var width = _canvasHost?.CanvasWidth ?? 0;
            var height = _canvasHost?.CanvasHeight ?? 0;
            var orientation = TemplateOrientationResolver.Resolve(width, height);
            ApplyOrientationLayout(orientation);
            RecalculateColumns();
        }

        /// <summary>
        /// Any orientation string other than exactly "portrait" or "square" gets the landscape
        /// layout.
        /// </summary>
        private void ApplyOrientationLayout(string orientation)
        {
            _layoutOrientation = orientation;

            if (string.Equals(orientation, "portrait", StringComparison.Ordinal))
            {
                CardWidth = PortraitCardWidth;
                CardHeight = PortraitCardHeight;
                IsActionsHorizontal = false;
                ActionButtonGap = new Thickness(0, CompactActionButtonSpacing, 0, 0);
            }
            else if (string.Equals(orientation, "square", StringComparison.Ordinal))
            {
                CardWidth = SquareCardSize;
                CardHeight = SquareCardSize;
                IsActionsHorizontal = true;
                ActionButtonGap = new Thickness(CompactActionButtonSpacing, 0, 0, 0);
            }
            else
            {
                CardWidth = LandscapeCardWidth;
                CardHeight = LandscapeCardHeight;
                IsActionsHorizontal = true;
                ActionButtonGap = new Thickness(LandscapeActionButtonSpacing, 0, 0, 0);
            }

            RaisePropertyChanged(nameof(ItemSlotWidth));
        }

        /// <summary>
        /// Opens the preview dialog with the current orientation. The dialog's apply callback skips
        /// the overwrite confirmation, and its task is not awaited.
        /// </summary>
        private void OnPreviewTemplate(TemplateItemViewModel? item)
        {
            if (item == null || string.IsNullOrWhiteSpace(item.Id))
            {
                return;
            }

            NLogHelper.LogInfo(LogModuleType.CommonLog, $"模版预览点击 id={item.Id}");
            TemplatePreviewDialog.ShowPreview(
                item,
                _templateService,
                _canvasHost,
                _layoutOrientation,
                Application.Current?.MainWindow,
                pending => _ = ApplyTemplateCore(pending, confirmOverwrite: false));
        }

        /// <summary>卡片「应用」：仅替换当前播放列表的当前页画布。</summary>
        private async void OnApplyTemplate(TemplateItemViewModel? item)
        {
            // This is an async void command handler. It applies with overwrite confirmation, so a
            // page that already has content asks the user first.
            if (item == null || string.IsNullOrWhiteSpace(item.Id))
            {
                return;
            }

            await ApplyTemplateCore(item, confirmOverwrite: true).ConfigureAwait(true);
        }

        /// <summary>
        /// Validates the host and canvas, optionally confirms the overwrite, cancels any earlier
        /// apply, bumps the apply generation and shows a modal progress window. It then awaits the
        /// service. After each await it checks the generation again, so a superseded apply neither
        /// touches the newer window nor reports results.
        /// </summary>
        private async Task ApplyTemplateCore(TemplateItemViewModel item, bool confirmOverwrite)
        {
            if (string.IsNullOrWhiteSpace(item.Id))
            {
                return;
            }

            if (_canvasHost == null)
            {
                ResultBox.Instance.ShowResult(
                    ResourceDictionaryManager.GetResource("Template_Apply_Failed"),
                    ResultType.Failure);
                return;
            }

            // Play list, scene index and size are read before any await, so the apply targets the
            // scene that was current when the user acted.
            var playList = _canvasHost.PlayList;
            var sceneIndex = _canvasHost.CurrentSceneIndex;
            var canvasWidth = _canvasHost.CanvasWidth;
            var canvasHeight = _canvasHost.CanvasHeight;

            if (playList == null || canvasWidth <= 0 || canvasHeight <= 0)
            {
                ResultBox.Instance.ShowResult(
                    ResourceDictionaryManager.GetResource("Template_Apply_Failed"),
                    ResultType.Failure);
                return;
            }

            if (confirmOverwrite &&
                _canvasHost.CurrentPageHasContent &&
                !ConfirmOverwrite())
            {
                NLogHelper.LogInfo(LogModuleType.CommonLog, $"模版应用取消（覆盖确认） id={item.Id}");
                return;
            }

            // Cancelling the previous apply here, together with the generation bump, means its
            // later progress callbacks and completion are ignored.
            _applyCts?.Cancel();
            _applyCts?.Dispose();
            _applyCts = new CancellationTokenSource();
            var generation = Interlocked.Increment(ref _applyGeneration);
            var ct = _applyCts.Token;

            ShowApplyProgress(0, ResourceDictionaryManager.GetResource("Template_Downloading"));

            try
            {
                var downloadStatusText = ResourceDictionaryManager.GetResource("Template_Downloading");
                // Reports from an older generation are dropped. Window updates are posted to the
                // dispatcher, and the status text stays on the downloading message for every
                // percentage.
                var progressTarget = new Progress<TemplateApplyProgress>(p =>
                {
                    if (generation != Volatile.Read(ref _applyGeneration))
                    {
                        return;
                    }

                    Application.Current?.Dispatcher.BeginInvoke(() =>
                        _applyProgressWindow?.UpdateProgress(p.Percent, downloadStatusText));
                });

                var applyResult = await _templateService.ApplyTemplateAsync(
                        item.Id,
                        playList,
                        sceneIndex,
                        canvasWidth,
                        canvasHeight,
                        progressTarget,
                        ct)
                    .ConfigureAwait(true);

                if (generation != Volatile.Read(ref _applyGeneration))
                {
                    return;
                }

                // A cancelled apply that failed closes the window quietly without a failure box.
                // If the apply succeeded despite a cancel request, only the 100% step below is
                // skipped, and it is still treated as a success.
                if (ct.IsCancellationRequested && !applyResult.IsSuccess)
                {
                    CloseApplyProgress();
                    NLogHelper.LogInfo(LogModuleType.CommonLog, $"模版下载已取消 id={item.Id}");
                    return;
                }

                // After a success, 100% is shown for 280 ms before the window closes.
                if (applyResult.IsSuccess && !ct.IsCancellationRequested)
                {
                    ShowApplyProgress(100, downloadStatusText);
                    await Task.Delay(280).ConfigureAwait(true);
                }

                // The generation is checked again because another apply may have started during
                // the 280 ms delay.
                if (generation != Volatile.Read(ref _applyGeneration))
                {
                    return;
                }

                CloseApplyProgress();

                if (applyResult.IsSuccess)
                {
                    NLogHelper.LogInfo(
                        LogModuleType.CommonLog,
                        $"模版应用成功 id={item.Id} sceneIndex={sceneIndex}");

                    // If the scene index is out of range, design width and height 0 are passed to
                    // the host.
                    var scene = playList.SceneItems.Count > sceneIndex ? playList.SceneItems[sceneIndex] : null;
                    _canvasHost.NotifyTemplateApplied(
                        sceneIndex,
                        scene?.PolotnoDesignWidth ?? 0,
                        scene?.PolotnoDesignHeight ?? 0,
                        applyResult.TemplatePolotnoJsonText);

                    // The template is already applied at this point, so a failed canvas refresh is
                    // only logged.
                    try
                    {
                        await _canvasHost.RefreshCanvasIfCurrentAsync(sceneIndex).ConfigureAwait(true);
                    }
                    catch (Exception refreshEx)
                    {
                        NLogHelper.LogWarn(
                            LogModuleType.CommonLog,
                            $"模版应用后刷画布失败: {refreshEx.Message}");
                    }
                }
                else
                {
                    NLogHelper.LogWarn(
                        LogModuleType.CommonLog,
                        $"模版应用失败 id={item.Id} err={applyResult.ErrorMessage}");

                    ResultBox.Instance.ShowResult(
                        ResourceDictionaryManager.GetResource("Template_Apply_Failed"),
                        ResultType.Failure);
                }
            }
            catch (OperationCanceledException)
            {
                // The progress window is closed only by the apply that still owns it, which is the
                // current generation.
                if (generation == Volatile.Read(ref _applyGeneration))
                {
                    CloseApplyProgress();
                    NLogHelper.LogInfo(LogModuleType.CommonLog, $"模版应用已取消 id={item.Id}");
                }
            }
            catch (Exception ex)
            {
                if (generation == Volatile.Read(ref _applyGeneration))
                {
                    CloseApplyProgress();
                    NLogHelper.LogError(LogModuleType.CommonLog, $"模版应用异常 id={item.Id}", ex);
                    ResultBox.Instance.ShowResult(
                        ResourceDictionaryManager.GetResource("Template_Apply_Failed"),
                        ResultType.Failure);
                }
            }
        }

        /// <summary>
        /// Shows a modal confirmation and returns true only if the confirm callback ran. If the
        /// dialog's DataContext is not a DialogBoxViewModel, no dialog appears and the result is
        /// false.
        /// </summary>
        private static bool ConfirmOverwrite()
        {
            var confirmed = false;
            var dialog = new DialogWindow(true);
            if (dialog.DataContext is DialogBoxViewModel viewModel)
            {
                viewModel.SetDialogType(
                    DialogType.ConfirmationNotice,
                    ResourceDictionaryManager.GetResource("Template_Overwrite_Confirm"));
                viewModel.ContentTip = string.Empty;
                viewModel.TipsVisibility = Visibility.Visible;
                viewModel.ConfirmCallback = () => confirmed = true;
                viewModel.CancelCallback = () => confirmed = false;
                dialog.ShowDialog();
            }

            return confirmed;
        }

        private void ShowApplyProgress(int percent, string text)
        {
            // Runs synchronously on the dispatcher. The modal window is created once per apply,
            // with its cancel action wired to CancelApplyDownload.
            Application.Current?.Dispatcher.Invoke(() =>
            {
                if (_applyProgressWindow == null)
                {
                    var progressWindow = TipsMessageWindow.ShowModal(
                        Application.Current.MainWindow,
                        CancelApplyDownload);
                    // A window that is not visible after ShowModal is not stored and not updated,
                    // so the next call tries to create one again.
                    if (!progressWindow.IsVisible)
                    {
                        return;
                    }

                    _applyProgressWindow = progressWindow;
                }

                _applyProgressWindow.UpdateProgress(percent, text);
            });
        }

        private void CloseApplyProgress()
        {
            // Errors from closing are swallowed, and the field is cleared either way so a new
            // window can be created later.
            Application.Current?.Dispatcher.Invoke(() =>
            {
                try
                {
                    _applyProgressWindow?.Close();
                }
                catch
                {
                }

                _applyProgressWindow = null;
            });
        }

        /// <summary>
        /// Cancels the current apply token, ignoring a source that is already disposed, and closes
        /// the window. The generation is unchanged, so ApplyTemplateCore's cancel path closes
        /// again, which is harmless because the field is null.
        /// </summary>
        private void CancelApplyDownload()
        {
            NLogHelper.LogInfo(LogModuleType.CommonLog, "用户取消模版下载");
            try
            {
                _applyCts?.Cancel();
            }
            catch (ObjectDisposedException)
            {
            }

            CloseApplyProgress();
        }

        /// <summary>
        /// 滚动条视口行为：滚到底翻页；已无更多时在滚到底时短暂提示一次（同一代次防抖）。
        /// </summary>
        public Task OnScrollNearBottomAsync(bool userScrolledToBottom = false)
        {
            // Does nothing while the login prompt is shown or a load is running. With no more
            // pages, it only shows the hint, and only if the list has items. force is passed when
            // the user explicitly reached the bottom, which restarts the hint timer.
            if (ShowLoginPrompt)
            {
                return Task.CompletedTask;
            }

            if (!_hasMore)
            {
                if (Items.Count > 0)
                {
                    ShowNoMoreHintTemporarily(force: userScrolledToBottom);
                }

                return Task.CompletedTask;
            }

            if (IsLoading)
            {
                return Task.CompletedTask;
            }

            return LoadMoreAsync();
        }

        /// <summary>
        /// Stops timers, drops the deferred load and the language subscription, and detaches the
        /// host without raising CanvasHost change. It also cancels the running list load.
        /// </summary>
        public void OnUnloaded()
        {
            CancelReloadDebounce();
            CancelNoMoreHint();
            _deferredLoadPending = false;
            Config.CommonAppConfig.AppLanguageChanged -= OnAppLanguageChanged;

            if (_canvasHost != null)
            {
                _canvasHost.PlayListContextChanged -= OnPlayListContextChanged;
                _canvasHost = null;
            }

            _loadCts?.Cancel();
            _loadCts?.Dispose();
            _loadCts = null;
        }

        /// <summary>
        /// A deferred first load takes priority. Otherwise a reload is scheduled only when the
        /// query key has changed since the last completed load.
        /// </summary>
        private void OnPlayListContextChanged(object? sender, EventArgs e)
        {
            RefreshLayoutFromCanvas();

            if (TryFlushDeferredLoad("PlayListContextChanged"))
            {
                return;
            }

            if (HasListQueryKeyChanged())
            {
                ScheduleReload();
            }
        }

        private void SubscribeListQueryFactorEvents()
        {
            // Removing before adding keeps exactly one subscription, however many times this runs.
            Config.CommonAppConfig.AppLanguageChanged -= OnAppLanguageChanged;
            Config.CommonAppConfig.AppLanguageChanged += OnAppLanguageChanged;
        }

        private void OnAppLanguageChanged(object? sender, Config.LanguageType e)
        {
            // Nothing happens unless the language tag actually differs from the one used by the
            // last completed load.
            if (!HasListQueryKeyChanged())
            {
                return;
            }

            InvalidateListByQueryFactor($"language→{Helper.LanguageHelper.GetCurrentCloudLanguageTag()}");
        }

        /// <summary>
        /// 查询条件变化让缓存列表失效；已有加载或列表内容时重新拉取。
        /// </summary>
        private void InvalidateListByQueryFactor(string reason)
        {
            NLogHelper.LogInfo(LogModuleType.CommonLog, $"模版列表查询条件失效 reason={reason}");

            // Nothing is reloaded when nothing was ever loaded or shown. The next activation
            // performs the first load instead.
            if (_hasCompletedLoad || Items.Count > 0 || ShowList)
            {
                ScheduleReload();
            }
        }

        private bool HasListQueryKeyChanged()
        {
            CaptureCurrentQueryKey(out var orientation, out var language);
            // Orientation is compared ordinally and language without regard to case, so "en-US"
            // against "en-us" counts as unchanged.
            return !string.Equals(_loadedOrientation, orientation, StringComparison.Ordinal) ||
                   !string.Equals(_loadedLanguage, language, StringComparison.OrdinalIgnoreCase);
        }

        private void RememberLoadedQueryKey()
        {
            // Captures the live orientation and language at the moment the load completes, not the
            // values used when it started.
            CaptureCurrentQueryKey(out _loadedOrientation, out _loadedLanguage);
            NLogHelper.LogInfo(
                LogModuleType.CommonLog,
                $"模版列表已缓存查询条件 orientation={_loadedOrientation} language={_loadedLanguage}");
        }

        private void CaptureCurrentQueryKey(out string orientation, out string language)
        {
            var width = _canvasHost?.CanvasWidth ?? 0;
            var height = _canvasHost?.CanvasHeight ?? 0;
            orientation = TemplateOrientationResolver.Resolve(width, height);
            // Uses the same resolver as the layout, so the query key and the card layout agree on
            // orientation.
            language = Helper.LanguageHelper.GetCurrentCloudLanguageTag();
        }

        /// <summary>
        /// region_code 取自 CloudUserInfo.NodeName，缺省为 cn。
        /// </summary>
        private static string ResolveRegionCodeSnapshot()
        {
            var node = Config.CommonAppConfig.CloudUserInfo?.NodeName;
            // A missing or blank node name gives "cn". Otherwise the node name is trimmed.
            return string.IsNullOrWhiteSpace(node) ? "cn" : node.Trim();
        }

        private bool HasValidCanvasSize()
        {
            var width = _canvasHost?.CanvasWidth ?? 0;
            var height = _canvasHost?.CanvasHeight ?? 0;
            // Both dimensions must be positive. A missing host counts as 0x0 and is therefore
            // invalid.
            return width > 0 && height > 0;
        }

        /// <summary>
        /// 若此前因画布尺寸未就绪而推迟首次加载，在尺寸就绪后执行。
        /// </summary>
        /// <returns>true 表示已安排刷新，调用方应跳过后续条件刷新逻辑以免重复请求。</returns>
        private bool TryFlushDeferredLoad(string reason)
        {
            // Returns true only when a load was actually deferred and the canvas now has a size.
            // The flag is cleared before scheduling so the load runs once.
            if (!_deferredLoadPending || !HasValidCanvasSize())
            {
                return false;
            }

            _deferredLoadPending = false;
            NLogHelper.LogInfo(
                LogModuleType.CommonLog,
                $"模版列表：画布尺寸已就绪（{reason}），开始首次加载 orientation={_layoutOrientation} language={Helper.LanguageHelper.GetCurrentCloudLanguageTag()}");
            ScheduleReload();
            return true;
        }

        /// <summary>
        /// 重置列表并显示加载状态，再触发 300ms 防抖后拉取，避免横竖切换/语言切换频繁请求和旧列表闪现。
        /// </summary>
        private void ScheduleReload()
        {
            // Clearing _hasCompletedLoad makes OnActivated reload if this debounce is later
            // cancelled. Resetting the hint generation lets the next no-more hint show.
            _hasCompletedLoad = false;
            _noMoreHintShownGeneration = -1;
            CancelReloadDebounce();

            // Clearing a visible list right away shows the loading state at once, instead of
            // leaving the old cards visible during the 300 ms debounce.
            if (Items.Count > 0 || ShowList)
            {
                CancelNoMoreHint();
                Items.Clear();
                _page = 1;
                _hasMore = true;
                ApplyUiState(loginPrompt: false, empty: true, noMore: false);
                StatusMessage = ResourceDictionaryManager.GetResource("Template_Loading");
                RaiseListReloadStarted();
            }

            // Each call gets its own token, and the previous one was cancelled above, so only the
            // latest schedule reaches ReloadAsync.
            _reloadDebounceCts = new CancellationTokenSource();
            var ct = _reloadDebounceCts.Token;
            _ = DebouncedReloadAsync(ct);
        }

        private async Task DebouncedReloadAsync(CancellationToken ct)
        {
            try
            {
                // The delay resumes on a thread-pool thread. ReloadAsync marshals its list changes
                // through UiDispatcherProvider. Cancellation during the delay or the reload is
                // swallowed.
                await Task.Delay(ReloadDebounce, ct).ConfigureAwait(false);
                await ReloadAsync().ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                NLogHelper.LogError(LogModuleType.CommonLog, "模版列表防抖刷新异常", ex);
            }
        }

        private void CancelReloadDebounce()
        {
            _reloadDebounceCts?.Cancel();
            _reloadDebounceCts?.Dispose();
            _reloadDebounceCts = null;
        }

        private async Task ReloadAsync()
        {
            CancelNoMoreHint();
            // Cancelling the previous token stops any load run still in progress before the list
            // is reset on the UI thread.
            _loadCts?.Cancel();
            _loadCts?.Dispose();
            _loadCts = new CancellationTokenSource();
            var ct = _loadCts.Token;

            await UiDispatcherProvider.InvokeAsync(() =>
            {
                Items.Clear();
                _page = 1;
                _hasMore = true;
                ApplyUiState(loginPrompt: false, empty: true, noMore: false);
                StatusMessage = ResourceDictionaryManager.GetResource("Template_Loading");
                RaiseListReloadStarted();
            }).ConfigureAwait(false);

            await FetchAlignedPagesAsync(reset: true, ct).ConfigureAwait(false);

            // The query key is recorded only for a load that was not cancelled and did not end in
            // the login prompt or the failed state. OnActivated and
            // context changes then skip reloading while orientation and language stay the same.
            if (!ct.IsCancellationRequested && !ShowLoginPrompt && !ShowLoadFailed)
            {
                RememberLoadedQueryKey();
                _hasCompletedLoad = true;
            }
        }

        private async Task LoadMoreAsync()
        {
            // Reuses the reload's token so a later reload also cancels load-more runs. A new token
            // is created only when none exists or the current one is cancelled.
            if (_loadCts == null || _loadCts.IsCancellationRequested)
            {
                _loadCts = new CancellationTokenSource();
            }

            await FetchAlignedPagesAsync(reset: false, _loadCts.Token).ConfigureAwait(false);
        }

        /// <summary>连续拉取并去重追加，直到补满当前列数或接口无更多页。</summary>
        private async Task FetchAlignedPagesAsync(bool reset, CancellationToken ct)
        {
            // A reset run ignores IsLoading so it can replace a running load. A load-more run is
            // skipped while any load runs.
            if (!reset && IsLoading)
            {
                return;
            }

            IsLoading = true;
            // A reset claims a new generation, while load-more joins the current one, so a reset
            // makes every earlier run stale.
            var generation = reset ? Interlocked.Increment(ref _loadGeneration) : Volatile.Read(ref _loadGeneration);

            try
            {
                var localCount = Items.Count;

                while (true)
                {
                    ct.ThrowIfCancellationRequested();

                    // Stops a run that a newer reset has replaced before it requests another page.
                    if (generation != Volatile.Read(ref _loadGeneration))
                    {
                        return;
                    }

                    var pageResult = await FetchOnePageAsync(ct).ConfigureAwait(false);

                    // null means the page failed or was unauthorized, and that state has already
                    // been shown.
                    if (pageResult == null)
                    {
                        return;
                    }

                    var addedCount = 0;
                    var snapshotCount = localCount;

                    await UiDispatcherProvider.InvokeAsync(() =>
                    {
                        // The generation and token are checked again on the UI thread, because a
                        // reset may have started while the page was being fetched.
                        if (generation != _loadGeneration || ct.IsCancellationRequested)
                        {
                            return;
                        }

                        foreach (var item in pageResult.Items)
                        {
                            // Items with a blank Id, and those whose Id already exists (ordinal
                            // match), are skipped, so pages that overlap do not create duplicate
                            // cards.
                            if (string.IsNullOrWhiteSpace(item.Id) ||
                                Items.Any(x => string.Equals(x.Id, item.Id, StringComparison.Ordinal)))
                            {
                                continue;
                            }

                            Items.Add(item);
                            addedCount++;
                        }

                        snapshotCount = Items.Count;
                        // During a reset run, an empty list after this page switches to the empty
                        // state with its message. Otherwise the list state is shown.
                        UpdateStatusAfterFetch(becameEmpty: reset && snapshotCount == 0);
                    }).ConfigureAwait(false);

                    localCount = snapshotCount;

                    // An empty page ends the run and leaves _hasMore as the service reported it. A
                    // non-empty page of only duplicates forces _hasMore false, so the same page is
                    // not requested in a loop. For example, a page of 20 items that all already
                    // exist stops paging.
                    if (addedCount == 0)
                    {
                        if (pageResult.Items.Count <= 0)
                        {
                            break;
                        }

                        _hasMore = false;
                        NLogHelper.LogWarn(
                            LogModuleType.CommonLog,
                            $"模版列表本页 {pageResult.Items.Count} 条均已存在，停止分页 page={_page}");
                        break;
                    }

                    if (!_hasMore)
                    {
                        break;
                    }

                    // The page advances only after new items arrived and more remain, so the next
                    // request fetches the following page.
                    _page++;

                    // Keeps fetching until the aligner says the current count fills the rows for
                    // ColumnsPerRow.
                    if (!TemplateListPaginationAligner.NeedsAnotherPage(localCount, ColumnsPerRow, _hasMore))
                    {
                        break;
                    }
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                NLogHelper.LogError(LogModuleType.CommonLog, "模版列表加载异常", ex);
                // On an exception, an empty list shows the failed state, while a list with items
                // keeps its cards and shows a network-error toast.
                await UiDispatcherProvider.InvokeAsync(() =>
                {
                    if (Items.Count == 0)
                    {
                        ApplyUiState(loginPrompt: false, empty: false, noMore: false, loadFailed: true);
                    }
                    else
                    {
                        ResultBox.Instance.ShowResult(
                            ResourceDictionaryManager.GetResource("Template_NetworkError"),
                            ResultType.Failure);
                    }
                }).ConfigureAwait(false);
            }
            finally
            {
                // Only the current generation clears IsLoading and raises the completion event. A
                // superseded run leaves both to the newer run.
                if (generation == Volatile.Read(ref _loadGeneration))
                {
                    IsLoading = false;
                    RaiseLoadCycleCompleted();
                }
            }
        }

        private void RaiseLoadCycleCompleted()
        {
            try
            {
                // Handler exceptions are logged so they cannot escape the finally block that calls
                // this.
                LoadCycleCompleted?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                NLogHelper.LogError(LogModuleType.CommonLog, "模版列表 LoadCycleCompleted 回调异常", ex);
            }
        }

        private void RaiseListReloadStarted()
        {
            try
            {
                ListReloadStarted?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                NLogHelper.LogError(LogModuleType.CommonLog, "模版列表 ListReloadStarted 回调异常", ex);
            }
        }

        private async Task<PageFetchResult?> FetchOnePageAsync(CancellationToken ct)
        {
            // Orientation is resolved at request time, so a page requested after a canvas change
            // already uses the new orientation.
            var canvasWidth = _canvasHost?.CanvasWidth ?? 0;
            var canvasHeight = _canvasHost?.CanvasHeight ?? 0;
            var orientation = TemplateOrientationResolver.Resolve(canvasWidth, canvasHeight);

            var query = new TemplateListQuery
            {
                Page = _page,
                PageSize = 20,
                Orientation = orientation,
                Language = Helper.LanguageHelper.GetCurrentCloudLanguageTag(),
                RegionCode = ResolveRegionCodeSnapshot(),
                Status = "published"
            };

            var result = await _templateService.GetListAsync(query, ct).ConfigureAwait(false);

            // Unauthorized clears the list, shows the login prompt and stops paging. Returning
            // null ends the fetch loop.
            if (result.IsUnauthorized)
            {
                await UiDispatcherProvider.InvokeAsync(() =>
                {
                    Items.Clear();
                    ApplyUiState(loginPrompt: true, empty: false, noMore: false);
                    StatusMessage = ResourceDictionaryManager.GetResource("Cloud_user_not_login");
                }).ConfigureAwait(false);
                _hasMore = false;
                return null;
            }

            // A failed page shows the failed state only when the list is empty, and a toast
            // otherwise. Paging stops in both cases.
            if (!result.IsSuccess)
            {
                await UiDispatcherProvider.InvokeAsync(() =>
                {
                    if (Items.Count == 0)
                    {
                        ApplyUiState(loginPrompt: false, empty: false, noMore: false, loadFailed: true);
                    }
                    else
                    {
                        ResultBox.Instance.ShowResult(
                            ResourceDictionaryManager.GetResource("Template_NetworkError"),
                            ResultType.Failure);
                    }
                }).ConfigureAwait(false);
                _hasMore = false;
                return null;
            }

            _hasMore = result.HasMore;
            return new PageFetchResult(TemplateResizeAdapter.ToItemViewModels(result.Items));
        }

        private void UpdateStatusAfterFetch(bool becameEmpty)
        {
            // The empty message is set only when a reset run finished with no items. Otherwise the
            // status message is cleared.
            if (becameEmpty)
            {
                ApplyUiState(loginPrompt: false, empty: true, noMore: false);
                StatusMessage = ResourceDictionaryManager.GetResource("Template_Empty");
            }
            else
            {
                ApplyUiState(loginPrompt: false, empty: false, noMore: false);
                StatusMessage = string.Empty;
            }
        }

        /// <summary>
        /// 无更多数据时：显示底部提示并在 <see cref="NoMoreHintDurationMs"/> 后自动收起。
        /// 为避免（虚拟列表）滚动条订阅重建后反复「刚隐藏又显示」，同一加载代次内若已在展示中则不重复计时；
        /// force=true 时（仅在滚动条明确滚到底时）强制重置计时。
        /// </summary>
        private void ShowNoMoreHintTemporarily(bool force)
        {
            // Unless forced, the hint starts at most once per load generation, so repeated
            // near-bottom events do not keep restarting it.
            var generation = Volatile.Read(ref _loadGeneration);
            if (!force && _noMoreHintShownGeneration == generation)
            {
                return;
            }

            _noMoreHintShownGeneration = generation;
            // The old timer is cancelled without hiding the hint, so it stays visible while the
            // 3000 ms timer restarts.
            CancelNoMoreHint(hide: false);
            ShowNoMore = true;

            _noMoreHintCts = new CancellationTokenSource();
            var ct = _noMoreHintCts.Token;
            _ = HideNoMoreHintAfterDelayAsync(ct);
        }

        private async Task HideNoMoreHintAfterDelayAsync(CancellationToken ct)
        {
            try
            {
                await Task.Delay(NoMoreHintDurationMs, ct).ConfigureAwait(false);
                await UiDispatcherProvider.InvokeAsync(() =>
                {
                    // The token is checked again on the UI thread, because a new hint may have
                    // cancelled this one after the delay ended.
                    if (!ct.IsCancellationRequested)
                    {
                        ShowNoMore = false;
                    }
                }).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
            }
        }

        private void CancelNoMoreHint(bool hide = true)
        {
            _noMoreHintCts?.Cancel();
            _noMoreHintCts?.Dispose();
            _noMoreHintCts = null;

            // With hide false, only the timer stops, which is how the hint is restarted without
            // flicker.
            if (hide)
            {
                ShowNoMore = false;
            }
        }

        private void ApplyUiState(bool loginPrompt, bool empty, bool noMore, bool loadFailed = false)
        {
            // Precedence is login prompt, then failed, then empty. For example, loginPrompt and
            // loadFailed both true show only the login prompt.
            ShowLoginPrompt = loginPrompt;
            ShowLoadFailed = loadFailed && !loginPrompt;
            ShowEmpty = empty && !loginPrompt && !loadFailed;

            // Any blocking state hides the no-more hint and stops its timer. noMore can only turn
            // the hint on here, never off.
            if (loginPrompt || empty || loadFailed)
            {
                CancelNoMoreHint(hide: true);
            }
            else if (noMore)
            {
                ShowNoMore = true;
            }

            // The list shows only when items exist and neither the login prompt nor the failed
            // state applies.
            ShowList = !loginPrompt && !loadFailed && Items.Count > 0;
        }

        /// <summary>
        /// Wraps the converted items of one page. A null PageFetchResult means the page was not
        /// usable.
        /// </summary>
        private sealed record PageFetchResult(IReadOnlyList<TemplateItemViewModel> Items);
    }
}
