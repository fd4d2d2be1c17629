/*
 * Backs a template preview dialog that shows the chosen template's cover on a gradient panel, its
 * resolution and category tags, and a paged list of similar templates, and records which template
 * to apply after the dialog closes. OpenAsync and a similar-item selection both call ApplyCurrent
 * first, then start a tag refresh from the detail API and a reload of the similar list, which run
 * side by side. LoadMoreSimilarAsync appends later pages. Late results are dropped by comparing
 * CurrentTemplateId and a generation counter. Use-same stores PendingApplyItem before raising
 * RequestClose, and DisposeRuntime cancels any similar request still running.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Practices.Composite.Presentation.Commands;
using Brireria.BLL.Cloud.Template;
using Brireria.Base.Log;
using Brireria.Base.Uitls.Models;
using Brireria.UI.Common.Enum;
using Brireria.UI.Common.View;
using Brireria.UI.Device.ViewModel;
using Brireria.UI.Program.Adapter;
using Brireria.UI.Program.Interfaces;
using Brireria.UI.Program.ViewModel.BottomTab;

namespace Brireria.UI.Program.ViewModel.Dialog
{
    /// <summary>
    /// 模板预览弹层：缩略图、标签与做同款（阶段10-02）
    /// </summary>
    public sealed class TemplatePreviewDialogViewModel : ViewModelBase
    {
        /// <summary>
        /// Page size sent with every similar-template request; pages are numbered from 1.
        /// </summary>
        private const int SimilarPageSize = 10;
        private readonly ITemplateService _templateService;
        private readonly IPlayListCanvasHost _canvasHost;
        /// <summary>
        /// Blank input becomes "landscape"; the value sets card size and thumbnail height and is
        /// passed to every similar request.
        /// </summary>
        private readonly string _orientation;
        /// <summary>
        /// Each page load cancels and replaces this source, so only the newest similar request
        /// holds a live token.
        /// </summary>
        private CancellationTokenSource _similarCts;
        /// <summary>
        /// Set while a similar page is loading so LoadMoreSimilarAsync does not start an
        /// overlapping append; only the request whose generation is still current clears it.
        /// </summary>
        private bool _similarLoading;
        /// <summary>
        /// Last page loaded successfully; an append asks for this value plus one.
        /// </summary>
        private int _similarPage = 1;
        /// <summary>
        /// Bumped on every page load; a request whose captured value no longer matches is stale and
        /// leaves the UI untouched.
        /// </summary>
        private int _similarGeneration;
        /// <summary>
        /// Cleared when a request fails or the service reports no further pages, which stops
        /// LoadMoreSimilarAsync.
        /// </summary>
        private bool _similarHasMore = true;
        private bool _showSimilarEmpty;
        private bool _showSimilarLoadFailed;
        private TemplateItemViewModel _currentItem;
        private string _coverUrl = string.Empty;
        /// <summary>
        /// Starts with the default light gradient so the cover panel has a background before any
        /// item is applied.
        /// </summary>
        private System.Windows.Media.Brush _coverPanelBackground = CreateDefaultCoverPanelBackground();
        private string _currentTemplateId = string.Empty;
        private string _similarStatusMessage = string.Empty;
        private ICommand _cancelCommand;
        private ICommand _useSameCommand;
        private ICommand _selectSimilarCommand;
        private ICommand _refreshSimilarCommand;

        public TemplatePreviewDialogViewModel(
            ITemplateService templateService,
            IPlayListCanvasHost canvasHost,
            string orientation)
        {
            // Only the template service is required; a null canvas host makes use-same do nothing.
            _templateService = templateService ?? throw new System.ArgumentNullException(nameof(templateService));
            _canvasHost = canvasHost;
            _orientation = string.IsNullOrWhiteSpace(orientation)
                ? "landscape"
                : orientation.Trim();

            // Card size is fixed for the dialog's lifetime because the orientation never changes,
            // e.g. landscape gives 168 by 94.5.
            var similarSize = ResolveSimilarCardSize(_orientation);
            SimilarCardWidth = similarSize.Width;
            SimilarCardHeight = similarSize.Height;

            Tags = new ObservableCollection<string>();
            SimilarItems = new ObservableCollection<TemplateItemViewModel>();
        }

        /// <summary>
        /// Raised by the cancel command and by use-same after PendingApplyItem is set; the view
        /// model closes nothing itself.
        /// </summary>
        public event System.Action RequestClose;

        /// <summary>
        /// 对话框关闭后应执行的应用（「以此模板做」）；null 表示仅关闭。
        /// </summary>
        public TemplateItemViewModel PendingApplyItem { get; private set; }

        public double SimilarCardWidth { get; }

        public double SimilarCardHeight { get; }

        public ObservableCollection<string> Tags { get; }

        public ObservableCollection<TemplateItemViewModel> SimilarItems { get; }

        public string CoverUrl
        {
            get => _coverUrl;
            private set => SetProperty(ref _coverUrl, value);
        }

        public System.Windows.Media.Brush CoverPanelBackground
        {
            get => _coverPanelBackground;
            private set => SetProperty(ref _coverPanelBackground, value);
        }

        public string CurrentTemplateId
        {
            get => _currentTemplateId;
            private set => SetProperty(ref _currentTemplateId, value);
        }

        public string SimilarStatusMessage
        {
            get => _similarStatusMessage;
            private set => SetProperty(ref _similarStatusMessage, value);
        }

        public bool ShowSimilarEmpty
        {
            get => _showSimilarEmpty;
            private set => SetProperty(ref _showSimilarEmpty, value);
        }

        public bool ShowSimilarLoadFailed
        {
            get => _showSimilarLoadFailed;
            private set
            {
                if (SetProperty(ref _showSimilarLoadFailed, value))
                {
                    RaisePropertyChanged(nameof(ShowSimilarList));
                }
            }
        }

        /// <summary>
        /// Has no backing field, so every change to SimilarItems or to the failure flag is followed
        /// by an explicit RaisePropertyChanged for this name.
        /// </summary>
        public bool ShowSimilarList => !ShowSimilarLoadFailed && SimilarItems.Count > 0;

        public ICommand CancelCommand =>
            _cancelCommand ?? (_cancelCommand = new DelegateCommand<object>(_ => RequestClose?.Invoke()));

        public ICommand UseSameCommand =>
            _useSameCommand ?? (_useSameCommand = new DelegateCommand<object>(_ => OnUseSame()));

        public ICommand SelectSimilarCommand =>
            _selectSimilarCommand ?? (_selectSimilarCommand = new DelegateCommand<TemplateItemViewModel>(OnSelectSimilar));

        /// <summary>
        /// The task is discarded; LoadSimilarPageAsync catches its own exceptions and reports
        /// failure through the similar-list state.
        /// </summary>
        public ICommand RefreshSimilarCommand =>
            _refreshSimilarCommand ?? (_refreshSimilarCommand = new DelegateCommand<object>(
                parameter => { _ = ReloadSimilarAsync(); }));

        public async Task OpenAsync(TemplateItemViewModel item)
        {
            System.ArgumentNullException.ThrowIfNull(item);
            // Applying the item first sets CurrentTemplateId, which both loads read to build their
            // request and to detect a stale result.
            ApplyCurrent(item);
            var tagsTask = RefreshLocalizedTagsFromDetailAsync(item.Id);
            var similarTask = ReloadSimilarAsync();
            // Continuations stay on the captured context because they change ObservableCollections
            // and bound properties.
            await Task.WhenAll(tagsTask, similarTask).ConfigureAwait(true);
        }

        public Task LoadMoreSimilarAsync()
        {
            // Returns at once while a request is running, when no more pages exist, or when no
            // template is shown.
            if (_similarLoading || !_similarHasMore || string.IsNullOrWhiteSpace(CurrentTemplateId))
            {
                return Task.CompletedTask;
            }

            return LoadSimilarPageAsync(append: true);
        }

        /// <summary>
        /// Cancels and releases the current token; a later load creates a new source, so the view
        /// model remains usable.
        /// </summary>
        public void DisposeRuntime()
        {
            _similarCts?.Cancel();
            _similarCts?.Dispose();
            _similarCts = null;
        }

        private void OnSelectSimilar(TemplateItemViewModel item)
        {
            if (item == null || string.IsNullOrWhiteSpace(item.Id))
            {
                return;
            }

            // Selecting the template already shown does nothing, so the list is not reloaded
            // needlessly.
            if (string.Equals(item.Id, CurrentTemplateId, StringComparison.Ordinal))
            {
                return;
            }

            ApplyCurrent(item);
            // Both loads start without being awaited; each checks the current id or generation, so
            // results for an earlier selection that arrive late are ignored.
            _ = RefreshLocalizedTagsFromDetailAsync(item.Id);
            _ = ReloadSimilarAsync();
        }

        private void OnUseSame()
        {
            if (_currentItem == null || string.IsNullOrWhiteSpace(_currentItem.Id))
            {
                return;
            }

            if (_canvasHost == null)
            {
                return;
            }

            // Confirmation is asked only when the canvas page already has content; declining
            // leaves PendingApplyItem unset and the dialog open.
            if (_canvasHost.CurrentPageHasContent && !ConfirmOverwrite())
            {
                NLogHelper.LogInfo(LogModuleType.TemplateUI,
                    $"预览做同款取消（覆盖确认） id={_currentItem.Id}");
                return;
            }

            // Set before RequestClose so whoever handles the close can read the template to apply.
            PendingApplyItem = _currentItem;
            NLogHelper.LogInfo(LogModuleType.TemplateUI,
                $"预览做同款：关窗后应用 id={_currentItem.Id}");
            RequestClose?.Invoke();
        }

        /// <summary>
        /// Replaces the shown item and rebuilds tags: one resolution tag, preferring
        /// ResolutionLabel, else ResolutionText with '×' turned into '*' ("1920×1080" becomes
        /// "1920*1080"), then each non-blank category name. The similar list is not touched.
        /// </summary>
        private void ApplyCurrent(TemplateItemViewModel item)
        {
            _currentItem = item;
            CurrentTemplateId = item.Id;
            CoverUrl = item.CoverUrl;
            CoverPanelBackground = CreateCoverPanelBackground(item.BgColorStart, item.BgColorEnd);

            Tags.Clear();
            if (!string.IsNullOrWhiteSpace(item.ResolutionLabel))
            {
                Tags.Add(item.ResolutionLabel);
            }
            else if (!string.IsNullOrWhiteSpace(item.ResolutionText))
            {
                Tags.Add(item.ResolutionText.Replace('×', '*'));
            }

            if (item.CategoryNames is not null)
            {
                foreach (var name in item.CategoryNames)
                {
                    if (!string.IsNullOrWhiteSpace(name))
                    {
                        Tags.Add(name);
                    }
                }
            }
        }

        /// <summary>
        /// 列表 JSON 在后端开启 Accept-Language 前可能仍是简体；用详情 API 刷新分类展示名。
        /// </summary>
        private async Task RefreshLocalizedTagsFromDetailAsync(string templateId)
        {
            if (string.IsNullOrWhiteSpace(templateId))
            {
                return;
            }

            try
            {
                var detailResult = await _templateService.GetTemplateDetailAsync(templateId)
                    .ConfigureAwait(true);
                // Drops the detail if another template was selected while the request was running.
                if (detailResult.Detail is null || !string.Equals(CurrentTemplateId, templateId, StringComparison.Ordinal))
                {
                    return;
                }

                var detail = detailResult.Detail;
                // Both sides are trimmed and stripped of blanks before their counts are compared.
                var listCategories = NormalizeCategoryNames(_currentItem?.CategoryNames);
                var detailCategories = NormalizeCategoryNames(detail.CategoryNames);
                if (detailCategories.Count == 0)
                {
                    NLogHelper.LogInfo(LogModuleType.TemplateUI,
                        $"预览标签：详情无分类，保留列表标签 id={templateId} listCount={listCategories.Count}");
                    return;
                }

                // Detail categories replace list tags only when there are at least as many of
                // them, e.g. a list with 3 and a detail with 2 keeps the list tags.
                if (detailCategories.Count < listCategories.Count)
                {
                    NLogHelper.LogWarn(LogModuleType.TemplateUI,
                        $"预览标签：详情分类更少，保留列表标签 id={templateId} list={listCategories.Count} detail={detailCategories.Count}");
                    return;
                }

                // Merged item: each detail value wins when non-blank or positive, otherwise the
                // current item's value is kept; ResolutionText is rebuilt only when both detail
                // sizes are positive, e.g. 1080 and 1920 give "1080×1920".
                var item = new TemplateItemViewModel
                {
                    Id = string.IsNullOrWhiteSpace(detail.Id) ? templateId : detail.Id,
                    Name = string.IsNullOrWhiteSpace(detail.Name) ? _currentItem?.Name ?? string.Empty : detail.Name,
                    CoverUrl = string.IsNullOrWhiteSpace(detail.CoverUrl) ? _currentItem?.CoverUrl ?? string.Empty : detail.CoverUrl,
                    Width = detail.Width > 0 ? detail.Width : (_currentItem?.Width ?? 0),
                    Height = detail.Height > 0 ? detail.Height : (_currentItem?.Height ?? 0),
                    ResolutionText = detail.Width > 0 && detail.Height > 0
                        ? $"{detail.Width}×{detail.Height}"
                        : _currentItem?.ResolutionText ?? string.Empty,
                    ResolutionLabel = string.IsNullOrWhiteSpace(detail.ResolutionLabel)
                        ? _currentItem?.ResolutionLabel ?? string.Empty
                        : detail.ResolutionLabel,
                    CategoryNames = detailCategories,
                    BgColorStart = string.IsNullOrWhiteSpace(detail.BgColorStart) ? _currentItem?.BgColorStart ?? string.Empty : detail.BgColorStart,
                    BgColorEnd = string.IsNullOrWhiteSpace(detail.BgColorEnd) ? _currentItem?.BgColorEnd ?? string.Empty : detail.BgColorEnd
                };

                // The merged copy becomes _currentItem, so a later use-same applies it; the
                // similar list is left as it is.
                ApplyCurrent(item);
                NLogHelper.LogInfo(LogModuleType.TemplateUI,
                    $"预览标签已按当前语言刷新 id={templateId} categories={detailCategories.Count}");
            }
            catch (System.Exception ex)
            {
                // Any failure is only logged, and the tags from the list item stay on screen.
                NLogHelper.LogWarn(LogModuleType.TemplateUI,
                    $"预览标签语言刷新失败 id={templateId}: {ex.Message}");
            }
        }

        /// <summary>
        /// Returns a new trimmed list without blank names, or an empty array for null input.
        /// </summary>
        private static System.Collections.Generic.IReadOnlyList<string> NormalizeCategoryNames(
            System.Collections.Generic.IEnumerable<string> names)
        {
            if (names is null)
            {
                return System.Array.Empty<string>();
            }

            return names
                .Where(n => !string.IsNullOrWhiteSpace(n))
                .Select(n => n.Trim())
                .ToList();
        }

        private async Task ReloadSimilarAsync()
        {
            // Resets paging and empties the list, using the empty state to show the loading text
            // until the first page arrives.
            _similarPage = 1;
            _similarHasMore = true;
            SimilarItems.Clear();
            RaisePropertyChanged(nameof(ShowSimilarList));
            ApplySimilarUiState(empty: true, loadFailed: false,
                Brireria.Base.Utils.Helper.ResourceDictionaryManager.GetResource("Template_Loading"));
            await LoadSimilarPageAsync(append: false).ConfigureAwait(true);
        }

        private async Task LoadSimilarPageAsync(bool append)
        {
            if (string.IsNullOrWhiteSpace(CurrentTemplateId))
            {
                return;
            }

            // Cancels the previous request, whether a reload or an append, so at most one similar
            // request is live.
            _similarCts?.Cancel();
            _similarCts?.Dispose();
            _similarCts = new CancellationTokenSource();
            var cancellationToken = _similarCts.Token;
            var generation = Interlocked.Increment(ref _similarGeneration);

            _similarLoading = true;
            // A reload always asks for page 1; after page 2 has loaded, an append asks for page 3.
            var page = append ? _similarPage + 1 : 1;
            try
            {
                var result = await _templateService.GetSimilarTemplatesAsync(
                    CurrentTemplateId,
                    page,
                    SimilarPageSize,
                    _orientation,
                    cancellationToken).ConfigureAwait(true);

                // A newer load started meanwhile; that load owns the list, the status and the
                // loading flag.
                if (generation != Volatile.Read(ref _similarGeneration))
                {
                    return;
                }

                // A failed first page shows the failed state; a failed append keeps the loaded
                // items and only stops further paging.
                if (!result.IsSuccess)
                {
                    if (!append)
                    {
                        SimilarItems.Clear();
                        RaisePropertyChanged(nameof(ShowSimilarList));
                        ApplySimilarUiState(empty: false, loadFailed: true);
                    }

                    _similarHasMore = false;
                    return;
                }

                // The conversion result is added directly; each added item also gets its own
                // thumbnail height.
                var pageItems = TemplateResizeAdapter.ToItemViewModels(result.Items);
                if (!append)
                {
                    SimilarItems.Clear();
                }

                foreach (var item in pageItems)
                {
                    // The shown template is skipped, so a page can add fewer than 10 items and a
                    // first page can end up empty even when the service returned results.
                    if (!string.Equals(item.Id, CurrentTemplateId, StringComparison.Ordinal))
                    {
                        item.PreviewSimilarHeight = ResolveSimilarThumbHeight(item);
                        SimilarItems.Add(item);
                    }
                }

                // Page and has-more are recorded only after a success, so a failed append can be
                // retried from the same page.
                _similarPage = page;
                _similarHasMore = result.HasMore;
                RaisePropertyChanged(nameof(ShowSimilarList));

                // The empty message appears only for a first page; an append that adds nothing
                // just clears the status.
                if (!append && SimilarItems.Count == 0)
                {
                    ApplySimilarUiState(empty: true, loadFailed: false,
                        Brireria.Base.Utils.Helper.ResourceDictionaryManager.GetResource("Template_SimilarEmpty"));
                }
                else
                {
                    ApplySimilarUiState(empty: false, loadFailed: false, message: null);
                }
            }
            catch (OperationCanceledException)
            {
                // 关窗或切换预览目标时取消，属于预期路径。
            }
            catch (System.Exception ex)
            {
                NLogHelper.LogError(LogModuleType.TemplateUI, "预览相似推荐加载异常", ex);
                // Other errors are logged; only a still-current first-page load switches to the
                // failed state, and _similarHasMore is left unchanged.
                if (!append && generation == Volatile.Read(ref _similarGeneration))
                {
                    SimilarItems.Clear();
                    RaisePropertyChanged(nameof(ShowSimilarList));
                    ApplySimilarUiState(empty: false, loadFailed: true);
                }
            }
            finally
            {
                // A stale request finishing must not clear the flag while a newer request is still
                // running.
                if (generation == Volatile.Read(ref _similarGeneration))
                {
                    _similarLoading = false;
                }
            }
        }

        /// <summary>
        /// Empty is forced off whenever loadFailed is true, so at most one of the two states shows;
        /// a null message clears the status text.
        /// </summary>
        private void ApplySimilarUiState(bool empty, bool loadFailed, string message = null)
        {
            ShowSimilarLoadFailed = loadFailed;
            ShowSimilarEmpty = empty && !loadFailed;
            SimilarStatusMessage = message ?? string.Empty;
            RaisePropertyChanged(nameof(ShowSimilarList));
        }

        /// <summary>
        /// Shows a modal two-button dialog and returns true only if its confirm callback ran; if
        /// the window's DataContext is not a DialogBoxViewModel, nothing is shown and the result is
        /// false.
        /// </summary>
        private static bool ConfirmOverwrite()
        {
            var confirmed = false;
            var dialog = new DialogWindow(true);
            if (dialog.DataContext is DialogBoxViewModel vm)
            {
                vm.SetDialogType(DialogType.TwoButton, Brireria.Base.Utils.Helper.ResourceDictionaryManager.GetResource("Template_Overwrite_Confirm"));
                vm.ContentTip = string.Empty;
                vm.TipsVisibility = System.Windows.Visibility.Visible;
                vm.ConfirmCallback = () => confirmed = true;
                vm.CancelCallback = () => confirmed = false;
                dialog.ShowDialog();
            }

            return confirmed;
        }

        /// <summary>
        /// Vertical gradient from top centre to bottom centre; each end falls back to its own light
        /// grey when its text is blank or cannot be used.
        /// </summary>
        private static System.Windows.Media.Brush CreateCoverPanelBackground(string bgColorStart, string bgColorEnd)
        {
            var start = ParseTemplateColor(bgColorStart, System.Windows.Media.Color.FromRgb(242, 244, 247));
            var end = ParseTemplateColor(bgColorEnd, System.Windows.Media.Color.FromRgb(232, 236, 241));
            return new System.Windows.Media.LinearGradientBrush(start, end, new System.Windows.Point(0.5, 0), new System.Windows.Point(0.5, 1));
        }

        private static System.Windows.Media.Brush CreateDefaultCoverPanelBackground()
        {
            return CreateCoverPanelBackground(null, null);
        }

        /// <summary>
        /// Blank text, any exception, or a result with all four channels zero yields the fallback;
        /// an all-zero result is kept only when the trimmed text is one of the four zero spellings
        /// listed.
        /// </summary>
        private static System.Windows.Media.Color ParseTemplateColor(string hex, System.Windows.Media.Color fallback)
        {
            if (string.IsNullOrWhiteSpace(hex))
            {
                return fallback;
            }

            try
            {
                var color = Brireria.Base.Utils.Helper.ColorHelper.HexToColor(hex.Trim());
                if (color.A == 0 && color.R == 0 && color.G == 0 && color.B == 0
                    && !hex.Trim().Equals("#00000000", System.StringComparison.OrdinalIgnoreCase)
                    && !hex.Trim().Equals("00000000", System.StringComparison.OrdinalIgnoreCase)
                    && !hex.Trim().Equals("#000000", System.StringComparison.OrdinalIgnoreCase)
                    && !hex.Trim().Equals("000000", System.StringComparison.OrdinalIgnoreCase))
                {
                    return fallback;
                }

                return color;
            }
            catch
            {
                return fallback;
            }
        }

        /// <summary>
        /// Width is always 168 and heights are rounded to one decimal: portrait 168*16/9 gives
        /// 298.7, square gives 168, and any other value is treated as landscape, 168*9/16 giving
        /// 94.5.
        /// </summary>
        private static (double Width, double Height) ResolveSimilarCardSize(string orientation)
        {
            const double tileWidth = 168;
            if (string.Equals(orientation, "portrait", StringComparison.OrdinalIgnoreCase))
            {
                // 168 × (16 / 9)
                return (tileWidth, Math.Round(tileWidth * 16.0 / 9.0, 1));
            }

            if (string.Equals(orientation, "square", StringComparison.OrdinalIgnoreCase))
            {
                return (tileWidth, tileWidth);
            }

            // 168 × (9 / 16)
            return (tileWidth, Math.Round(tileWidth * 9.0 / 16.0, 1));
        }

        /// <summary>
        /// 列表用实际长宽，缩略图高度自适应；方图使用固定卡片高。
        /// </summary>
        private double ResolveSimilarThumbHeight(TemplateItemViewModel item)
        {
            // Square orientation always uses the fixed card height; otherwise height follows the
            // item's own shape at the fixed width, e.g. 1920 by 1080 gives 168*1080/1920 = 94.5,
            // and a missing size falls back to the card height.
            if (string.Equals(_orientation, "square", StringComparison.OrdinalIgnoreCase))
            {
                return SimilarCardHeight;
            }

            if (item.Width > 0 && item.Height > 0)
            {
                return Math.Round(SimilarCardWidth * item.Height / item.Width, 1);
            }

            return SimilarCardHeight;
        }
    }
}
