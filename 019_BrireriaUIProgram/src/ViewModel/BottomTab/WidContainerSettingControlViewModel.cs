/*
 * Presents a playlist's scenes as a numbered, selectable strip of page entries and runs add, copy,
 * delete and drag-reorder operations on them. Every persistent change goes through the
 * PlayListService singleton, after which the playlist is reloaded, the host is told through
 * OnPlayListModelUpdatedAction and the strip is rebuilt or patched. The host must supply
 * GetPlayListModelAction, since nearly every operation starts by asking it for the current
 * playlist. User-driven page changes pass the optional BeforePageChangeAsync gate first, while
 * SetSelectedPage lets the host push a selection without any callbacks firing. AddPage, CopyPage
 * and DeletePage share one lock, and their confirmation dialogs open while it is held.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Brireria.Base.Uitls.Models;
using Brireria.Base.Utils.Helper;
using Brireria.Base.Utils.Models;
using BLL.Program;
using Config;
using brireria.Core.Device.Model.Device;
using Brireria.Core.Program.Model.Data;
using Microsoft.Practices.Composite.Presentation.Commands;
using Brireria.Base.Log;
using Brireria.UI.Common.Component;
using Brireria.UI.Common.Enum;
using Brireria.UI.Common.View;
using Brireria.UI.Common.ViewModel;
using Brireria.UI.Device.ViewModel;
using Brireria.UI.Program.AiBeautify;
using Brireria.UI.Program.Models;

namespace Brireria.UI.Program.ViewModel.BottomTab
{
    /// <summary>
    /// View model for the bottom page tab. It owns the page list and the selection, and it reaches
    /// playlist data, the device and the host only through the delegate properties assigned after
    /// construction.
    /// </summary>
    public class WidContainerSettingControlViewModel : ViewModelBase
    {
        public WidContainerSettingControlViewModel()
        {
            // When the drop handler raises DataChanged, PageDropHandler_DataChanged copies the new
            // page order back into the playlist's SceneItems.
            PageDropHandler = new DropHandler<PageInfo>();
            PageDropHandler.DataChanged += PageDropHandler_DataChanged;
        }

        // 获取播放列表数据的Action
        public Func<PlayListData>? GetPlayListModelAction { get; set; }

        // 页面切换事件回调
        public Action<PageInfo?>? OnPageChangedAction { get; set; }
        // 切页异步门禁：返回 false 时阻断切页。
        public Func<PageInfo, CancellationToken, Task<bool>>? BeforePageChangeAsync { get; set; }

        // 页面添加成功回调（AI创编节点复制用）
        public Action<Guid, int>? OnPageAddedAction { get; set; }

        // 页面删除成功回调（AI创编节点清理用）
        public Action<Guid>? OnPageDeletedAction { get; set; }

        // 页面复制成功回调（AI创编节点复制用）
        public Action<Guid>? OnPageCopiedAction { get; set; }

        // 更新设备相关节目的 Action（仅更新本地数据库，不触发下发）
        public Action<string, string>? UpdateDeviceRelatedProgramsAction { get; set; }

        // 获取当前设备模型
        public Func<DeviceModel>? GetDeviceModelAction { get; set; }

        // 页面拖拽处理器
        public DropHandler<PageInfo> PageDropHandler { get; set; }

        /// <summary>
        /// Replaced as a whole by UpdatePages and patched in place by AddPage's fallback path and
        /// by DeletePageInternal. The getter suppresses nullability, so callers still check for
        /// null.
        /// </summary>
        private ObservableCollection<PageInfo>? _currentPages;
        public ObservableCollection<PageInfo>? CurrentPages
        {
            get => _currentPages!;
            set => SetProperty(ref _currentPages!, value);
        }

        private PageInfo? _selectedPage;

        /// <summary>
        /// 页面切换提交口：仅在这里同步共享页面选择状态。
        /// </summary>
        public PageInfo? SelectedPage
        {
            get => _selectedPage;
            set
            {
                // SetProperty reports a change only when the value differs, so assigning the page
                // that is already selected fires no callback.
                if (SetProperty(ref _selectedPage!, value))
                {
                    // Keeps exactly one IsSelected flag true. This is skipped during
                    // SetSelectedPage, which has already set the flags itself.
                    if (!_isInternalSetting && CurrentPages != null)
                    {
                        foreach (var page in CurrentPages)
                        {
                            page.IsSelected = (page == value);
                        }
                    }

                    // This also fires with null, for example when UpdatePages empties the list, so
                    // the host must accept a null page.
                    if (!_isInternalSetting)
                    {
                        OnPageChangedAction?.Invoke(value);
                    }
                }
            }
        }

        /// <summary>
        /// True only while SetSelectedPage runs. It stops the setter from resetting the flags and
        /// from echoing the host's own selection back through OnPageChangedAction.
        /// </summary>
        private bool _isInternalSetting = false;

        /// <summary>
        /// Guards AddPage against re-entry. A lock does not block the thread that already holds it,
        /// so a callback raised inside AddPage that calls AddPage again is stopped only by this
        /// flag.
        /// </summary>
        private bool _isAddingPage;

        /// <summary>
        /// Serializes AddPage, CopyPage and DeletePage. Their modal dialogs open while it is held.
        /// </summary>
        private readonly object _pageLock = new();

        /// <summary>
        /// Computed property that raises no notification of its own, so every method that changes
        /// the list raises PageCount by hand.
        /// </summary>
        public int PageCount => CurrentPages?.Count ?? 0;

        /// <summary>
        /// False once the list reaches 100 pages. The copy dialog checks it before opening.
        /// </summary>
        private bool _canAddPage;
        public bool CanAddPage
        {
            get => _canAddPage;
            set => SetProperty(ref _canAddPage, value);
        }

        private ICommand? _addPageCommand;
        /// <summary>
        /// Always executable. The 100-page limit is enforced inside AddPage against the stored
        /// playlist instead.
        /// </summary>
        public ICommand? AddPageCommand => _addPageCommand ??= new DelegateCommand<object?>(OnAddPageCommand, (arg) => true);

        private ICommand? _copyPageCommand;
        public ICommand? CopyPageCommand => _copyPageCommand ??= new DelegateCommand<Guid>(OnCopyPageCommand, (arg) => true);

        private ICommand? _deletePageCommand;
        /// <summary>
        /// Needs at least two pages. It is re-evaluated when list changes call
        /// CommandManager.InvalidateRequerySuggested.
        /// </summary>
        public ICommand? DeletePageCommand => _deletePageCommand ??= new DelegateCommand<Guid>(OnDeletePageCommand,
            (arg) => CurrentPages != null && CurrentPages.Count > 1);

        /// <summary>
        /// 添加页面命令处理方法
        /// </summary>
        /// <param name="obj">命令参数</param>
        private async void OnAddPageCommand(object? obj)
        {
            // The handler is async void, so this catch is the only place where an exception from
            // the gate or from AddPage ends up. It is logged and not rethrown.
            try
            {
                // The gate receives the page currently selected, not the page about to be created.
                // With no selection the gate is skipped.
                if (SelectedPage != null &&
                    !await RunBeforePageChangeAsync(SelectedPage, CancellationToken.None).ConfigureAwait(true))
                {
                    return;
                }
                // 调用添加页面方法
                AddPage();
            }
            catch (Exception ex)
            {
                NLogHelper.LogError(LogModuleType.htmlEdit, "HTML 编辑器添加页面门禁失败", ex);
            }
        }

        /// <summary>
        /// 复制页面命令处理方法
        /// </summary>
        /// <param name="pageUuid">页面UUID</param>
        private async void OnCopyPageCommand(Guid pageUuid)
        {
            try
            {
                // Falls back to the selected page when the UUID is not found or the list is null.
                // The gate checks that page, but CopyPage still receives the original UUID.
                var pageInfo = CurrentPages?.FirstOrDefault(page => page.Uuid == pageUuid) ?? SelectedPage;
                if (pageInfo != null &&
                    !await RunBeforePageChangeAsync(pageInfo, CancellationToken.None).ConfigureAwait(true))
                {
                    return;
                }
                CopyPage(pageUuid);
            }
            catch (Exception ex)
            {
                NLogHelper.LogError(LogModuleType.htmlEdit, "HTML 编辑器复制页面门禁失败", ex);
            }
        }
        /// <summary>
        /// 删除页面命令处理方法
        /// </summary>
        /// <param name="pageUuid">页面UUID</param>
        private async void OnDeletePageCommand(Guid pageUuid)
        {
            try
            {
                // The gate runs only when the page being deleted is the selected one. Deleting any
                // other page skips it.
                if (SelectedPage?.Uuid == pageUuid &&
                    !await RunBeforePageChangeAsync(SelectedPage, CancellationToken.None).ConfigureAwait(true))
                {
                    return;
                }
                DeletePage(pageUuid);
            }
            catch (Exception ex)
            {
                NLogHelper.LogError(LogModuleType.htmlEdit, "HTML 编辑器删除页面门禁失败", ex);
            }
        }
        /// <summary>
        /// Rebuilds the strip from the playlist. Null scenes and scenes without a Page are dropped
        /// before numbering, so with three scenes where the second has no Page, the remaining two
        /// are numbered 1 and 2. When the list is not empty the current selection is left alone,
        /// and callers such as AddPage select a page afterwards.
        /// </summary>
        public void UpdatePages(PlayListData? playListModel)
        {
            if (playListModel?.SceneItems == null || playListModel.SceneItems.Count == 0)
            {
                // On an empty or missing playlist the list is cleared, adding is disabled and the
                // selection is set to null, which also calls OnPageChangedAction with null.
                CurrentPages = [];
                CanAddPage = false;
                SelectedPage = null;
                RaisePropertyChanged(nameof(PageCount));
                RaisePropertyChanged(nameof(CanAddPage));
                CommandManager.InvalidateRequerySuggested();
                return;
            }

            var sceneDataList = playListModel.SceneItems
                .Where(item => item != null && item.Page != null) // 确保item和Page不为null
                .ToList();

            var pages = new ObservableCollection<PageInfo>();
            int index = 1;
            foreach (var item in sceneDataList)
            {
                // A missing thumbnail name is replaced by the scene's UUID string. This is written
                // back onto the scene item itself, not only onto the page entry.
                if (string.IsNullOrWhiteSpace(item.Thumbnail))
                {
                    item.Thumbnail = item.Uuid.ToString();
                }
                pages.Add(new PageInfo(item.Page!.Name, index, item.Uuid, CommonFolderHelper.GetThumbnailPath(item.Thumbnail, playListModel.Uuid)));
                index++;
            }

            CurrentPages = pages;
            // The limit is 100: at 99 pages adding is still allowed, at 100 it is not.
            CanAddPage = CurrentPages.Count < 100;
            RaisePropertyChanged(nameof(PageCount));
            RaisePropertyChanged(nameof(CanAddPage));
            // Makes WPF ask DeletePageCommand's CanExecute again now that the count may have
            // changed.
            CommandManager.InvalidateRequerySuggested();
        }

        /// <summary>
        /// Host-driven selection. It sets the flags and SelectedPage without the gate or
        /// OnPageChangedAction. An unknown UUID clears every flag and sets the selection to null.
        /// The finally block resets the suppression flag even if a setter throws.
        /// </summary>
        public void SetSelectedPage(Guid pageUuid)
        {
            _isInternalSetting = true;
            try
            {
                if (CurrentPages != null)
                {
                    foreach (var page in CurrentPages)
                    {
                        page.IsSelected = page.Uuid == pageUuid;
                    }
                }
                SelectedPage = CurrentPages?.FirstOrDefault(p => p.Uuid == pageUuid);
            }
            finally
            {
                _isInternalSetting = false;
            }
        }

        /// <summary>
        /// Renames only the in-memory entry and writes nothing to storage. Raising SelectedPage
        /// lets bindings to the selected page's name refresh.
        /// </summary>
        public void UpdatePageName(Guid pageUuid, string newName)
        {
            var page = CurrentPages?.FirstOrDefault(p => p.Uuid == pageUuid);
            if (page != null)
            {
                page.Name = newName;
                RaisePropertyChanged(nameof(SelectedPage));
            }
        }
        /// <summary>
        /// The flag is checked before the lock to return early and again inside it, because the
        /// first check happens without the lock. The page limit is checked against the playlist
        /// reloaded from PlayListService, not against CurrentPages, and a missing or full playlist
        /// returns without any message.
        /// </summary>
        public void AddPage()
        {
            if (_isAddingPage) return;
            lock (_pageLock)
            {
                if (_isAddingPage) return;
                var playListModel = GetPlayListModelAction?.Invoke();
                if (playListModel == null)
                {
                    ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Device_RenameFailed")!, ResultType.Error, 3);
                    return;
                }

                var model = NormalSingleton<PlayListService>.Instance.GetPlayListDataByUuid(playListModel.Uuid);
                if (model == null || model.SceneItems.Count >= 100) return;

                _isAddingPage = true;
                try
                {
                    // 添加页面
                    var newPageName = CreatePageName(playListModel);
                    // On success the service returns the new page's UUID and its order number.
                    if (NormalSingleton<PlayListService>.Instance.AddNewPage(newPageName, playListModel.Uuid, out var pageUuid, out int orderNumber))
                    {
                        // 更新页面列表
                        var updatedModel = NormalSingleton<PlayListService>.Instance.GetPlayListDataByUuid(playListModel.Uuid);
                        if (updatedModel != null)
                        {
                            // The host's cached playlist is refreshed before the strip is rebuilt
                            // from the same model.
                            OnPlayListModelUpdatedAction?.Invoke(updatedModel);
                            UpdatePages(updatedModel);

                            // 添加新页面后自动选择它并触发页面选择事件
                            var newPage = CurrentPages?.FirstOrDefault(p => p.Uuid == pageUuid);
                            if (newPage != null)
                            {
                                // SelectedPage 的 setter 已经会触发 OnPageChangedAction，这里只需要设置 SelectedPage
                                SelectedPage = newPage;
                                OnPageAddedAction?.Invoke(pageUuid, orderNumber);
                            }
                        }
                        else
                        {
                            // 如果没有获取到更新后的模型，仍然添加页面到现有集合
                            if (CurrentPages != null)
                            {
                                // The serial number orderNumber + 1 is only provisional, because
                                // the loop below renumbers every entry 1..n. The thumbnail path is
                                // built from the page UUID with a ".jpg" suffix.
                                var newPage = new PageInfo(newPageName, orderNumber + 1, pageUuid, CommonFolderHelper.GetThumbnailPath(pageUuid + ".jpg", playListModel.Uuid));
                                CurrentPages.Add(newPage);

                                // 重新分配序号
                                for (int i = 0; i < CurrentPages.Count; i++)
                                {
                                    CurrentPages[i].SerialNumber = i + 1;
                                }

                                CanAddPage = CurrentPages.Count < 100;
                                RaisePropertyChanged(nameof(PageCount));
                                RaisePropertyChanged(nameof(CanAddPage));
                                CommandManager.InvalidateRequerySuggested();

                                // 添加新页面后自动选择它并触发页面选择事件
                                // 通过设置 SelectedPage，它的 setter 会自动触发 OnPageChangedAction
                                SelectedPage = newPage;
                                OnPageAddedAction?.Invoke(pageUuid, orderNumber);
                            }
                        }

                        // 更新设备相关节目（如果设备当前操作的是该节目）
                        if (UpdateDeviceRelatedProgramsAction != null && GetDeviceModelAction != null)
                        {
                            var deviceModel = GetDeviceModelAction();
                            if (deviceModel != null)
                            {
                                NLogHelper.LogDebug("添加页面更新关联关系");
                                UpdateDeviceRelatedProgramsAction(deviceModel.Sn, playListModel.Uuid);
                            }
                        }
                    }
                    else
                    {
                        ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Device_RenameFailed")!, ResultType.Error, 3);
                    }
                }
                finally
                {
                    // Clears the re-entry flag even when the service call or a callback throws.
                    _isAddingPage = false;
                }
            }
        }
        /// <summary>
        /// Copying happens in two steps. This method only checks that a playlist exists and opens
        /// the name dialog, and ShowRenameOrCopyWinConfirm performs the copy when the dialog is
        /// confirmed.
        /// </summary>
        public void CopyPage(Guid pageUuid)
        {
            lock (_pageLock)
            {
                var playListModel = GetPlayListModelAction?.Invoke();
                if (playListModel == null)
                {
                    ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Device_RenameFailed")!, ResultType.Error, 3);
                    return;
                }

                ShowRenameOrCopyWin(false, true, pageUuid.ToString());
            }
        }
        /// <summary>
        /// Checks run in this order: the playlist exists, the page is in the list, and more than
        /// one page remains. A page that PlayListService reports as empty is deleted at once, while
        /// any other page first needs confirmation in a Yes/No dialog.
        /// </summary>
        public void DeletePage(Guid pageUuid)
        {
            lock (_pageLock)
            {
                var playListModel = GetPlayListModelAction?.Invoke();
                if (playListModel == null)
                {
                    ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Common_DeleteFailed")!, ResultType.Error, 3);
                    return;
                }

                var pageInfo = CurrentPages?.FirstOrDefault(x => x.Uuid == pageUuid);
                if (pageInfo == null)
                {
                    ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Common_DeleteFailed")!, ResultType.Error, 3);
                    return;
                }

                if (CurrentPages != null && CurrentPages.Count <= 1)
                {
                    ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("PublishCheck_Tips_PageOnlyOne_CannotDelete")!, ResultType.Error, 3);
                    return;
                }

                if (NormalSingleton<PlayListService>.Instance.CheckProgramPageIsNull(pageUuid, playListModel.Uuid))
                {
                    DeletePageInternal(pageUuid);
                    return;
                }
                else
                {
                    var deleteWin = new DialogWindow(true);
                    if (deleteWin.DataContext is DialogBoxViewModel vm)
                    {
                        vm.SetDialogType(DialogType.YesNo, "");
                        // The page name is wrapped in double quotes and inserted into the
                        // localized format. A missing resource gives an empty format string.
                        vm.Content = string.Format(ResourceDictionaryManager.GetResource("Page_DeleteTip1") ?? "", "\"" + pageInfo.Name + "\"");
                        vm.ContentTip = ResourceDictionaryManager.GetResource("Program_DeleteTip2");
                        vm.TipsVisibility = System.Windows.Visibility.Visible;

                        vm.ConfirmCallback = () =>
                        {
                            DeletePageInternal(pageUuid);
                        };
                        // The confirm callback runs DeletePageInternal, and the modal dialog opens
                        // while _pageLock is held.
                        deleteWin.ShowDialog();
                    }
                }
            }
        }

        /// <summary>
        /// Reads the playlist again and deletes the page through the service. Only on success does
        /// it run the AI hook, refresh the host cache, remove and renumber the entry, and choose a
        /// new selection.
        /// </summary>
        private void DeletePageInternal(Guid pageUuid)
        {
            var playListModel = GetPlayListModelAction?.Invoke();
            if (playListModel == null)
            {
                return;
            }
            if (NormalSingleton<PlayListService>.Instance.DeletePage(pageUuid, playListModel.Uuid))
            {
                AiBeautifyListLifecycleHooks.AfterDeletePage(playListModel.Uuid, pageUuid.ToString());
                // The property pattern { } binds the reloaded model only when it is not null. The
                // host is notified only in that case.
                if (NormalSingleton<PlayListService>.Instance.GetPlayListDataByUuid(playListModel.Uuid) is { } updatedModel)
                    OnPlayListModelUpdatedAction?.Invoke(updatedModel);

                var pageInfo = CurrentPages?.FirstOrDefault(p => p.Uuid == pageUuid);
                if (pageInfo != null)
                {
                    CurrentPages?.Remove(pageInfo);
                    // When CurrentPages is null, comparing i with a null count is false, so the
                    // loop does not run.
                    for (int i = 0; i < CurrentPages?.Count; i++)
                    {
                        CurrentPages[i].SerialNumber = i + 1;
                    }
                    CanAddPage = (CurrentPages?.Count ?? 0) < 100;
                    RaisePropertyChanged(nameof(PageCount));
                    RaisePropertyChanged(nameof(CanAddPage));
                    CommandManager.InvalidateRequerySuggested();
                }

                // When the deleted page was selected, the first remaining page takes its place.
                // Deleting page 2 of 1, 2, 3 while it is selected leaves pages 1 and 2 with the
                // first one selected.
                var selectedPage = SelectedPage;
                if (selectedPage?.Uuid == pageUuid)
                {
                    selectedPage = CurrentPages?.FirstOrDefault();
                }

                // The host learns of the deletion and the device link is updated before the
                // selection changes, so OnPageDeletedAction fires before OnPageChangedAction.
                OnPageDeletedAction?.Invoke(pageUuid);
                // 更新设备相关节目（如果设备当前操作的是该节目）
                if (UpdateDeviceRelatedProgramsAction != null && GetDeviceModelAction != null)
                {
                    var deviceModel = GetDeviceModelAction();
                    if (deviceModel != null)
                    {
                        NLogHelper.LogDebug("删除页面更新关联关系");
                        UpdateDeviceRelatedProgramsAction(deviceModel.Sn, playListModel.Uuid);
                    }
                }
                // The assignment is skipped when the selection did not change, which avoids a
                // needless callback. The new selection does not pass through the gate.
                if (SelectedPage != selectedPage)
                {
                    SelectedPage = selectedPage;
                }
                ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Common_DeleteSuccess")!, ResultType.Success, 3);
            }
            else
            {
                ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Common_DeleteFailed")!, ResultType.Error, 3);
            }
        }

        /// <summary>
        /// Gated selection for callers. Selecting the page already selected returns true without
        /// running the gate. A gate that returns false leaves the selection unchanged. A null page
        /// throws ArgumentNullException.
        /// </summary>
        public async Task<bool> SelectPageAsync(PageInfo pageInfo, CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(pageInfo);

            if (SelectedPage?.Uuid == pageInfo.Uuid)
            {
                return true;
            }

            // ConfigureAwait(true) resumes on the captured context, so the setter and its
            // callbacks run back on the UI thread.
            if (!await RunBeforePageChangeAsync(pageInfo, cancellationToken).ConfigureAwait(true))
            {
                return false;
            }

            CommitSelectedPage(pageInfo);
            return true;
        }

        private async Task<bool> RunBeforePageChangeAsync(PageInfo targetPage, CancellationToken cancellationToken)
        {
            // The delegate is copied into a local so the null check and the call use the same
            // instance. A missing gate counts as permission.
            var beforePageChangeAsync = BeforePageChangeAsync;
            return beforePageChangeAsync is null ||
                   await beforePageChangeAsync(targetPage, cancellationToken).ConfigureAwait(true);
        }

        private void CommitSelectedPage(PageInfo pageInfo)
        {
            SelectedPage = pageInfo;
        }
        /// <summary>
        /// Builds the localized page prefix followed by the largest trailing number among the
        /// stored page names plus one. Names "Page1", "Page3" and "Intro" give numbers 1 and 3, so
        /// the suffix is 4. A trailing number counts whatever text comes before it, and with no
        /// numbers, or with the playlist missing from storage, the suffix is 1.
        /// </summary>
        private string CreatePageName(PlayListData playListModel)
        {
            string textPreName = ResourceDictionaryManager.GetResource("Program_Page");
            List<int> nums = new();
            var latestPlayListModel = NormalSingleton<PlayListService>.Instance.GetPlayListDataByUuid(playListModel.Uuid);
            if (latestPlayListModel?.SceneItems != null)
            {
                foreach (var item in latestPlayListModel.SceneItems)
                {
                    if (item != null)
                    {
                        if (item.Page?.Name != null && GetStrLastInt(item.Page.Name, out int num))
                        {
                            nums.Add(num);
                        }
                    }
                }
            }
            if (nums.Count > 0)
            {
                textPreName += (nums.Max() + 1).ToString();
            }
            else
            {
                textPreName += 1.ToString();
            }
            return textPreName;
        }

        /// <summary>
        /// 判断字符串的最后一个字符是否为数字
        /// </summary>
        /// <param name="str">要检查的字符串</param>
        /// <param name="defaultValue">方法返回参数</param>
        /// <returns>最后一个字符是否为数字</returns>
        static bool GetStrLastInt(string str, out int defaultValue)
        {
            // Reads the run of digits at the end of the string. Digits too long for an int make
            // int.Parse throw OverflowException, and a regex timeout after one second also throws.
            // Both are caught and logged, and the method returns false with 0.
            defaultValue = 0;
            if (string.IsNullOrEmpty(str))
            {
                return false;
            }
            try
            {
                // 使用正则表达式匹配末尾的数字（1到n位）
                Match match = Regex.Match(str, @"\d+$", RegexOptions.None, TimeSpan.FromSeconds(1));
                // 如果匹配成功，返回匹配到的数字部分
                if (match.Success)
                {
                    defaultValue = int.Parse(match.Value);
                    return true;
                }
            }
            catch (Exception ex)
            {
                NLogHelper.LogError("GetStrLastInt Exception", ex);
            }

            // 如果没有匹配到数字，返回 false
            return false;
        }

        /// <summary>
        /// Opens the name dialog at the main window's size. Only the copy case (isRename false,
        /// isPage true) sets a title, a default name and a validator. When the page limit is
        /// reached, an error is shown and no dialog opens.
        /// </summary>
        private void ShowRenameOrCopyWin(bool isRename, bool isPage, string uuid)
        {
            if (isPage)
            {
                var playListModel = GetPlayListModelAction?.Invoke();
                if (playListModel == null)
                {
                    ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Device_RenameFailed")!, ResultType.Error, 3);
                    return;
                }
            }

            GeneralPromptBox generalPromptBox = new()
            {
                Owner = System.Windows.Application.Current.MainWindow,
                ResizeMode = System.Windows.ResizeMode.CanResize,
                Width = System.Windows.Application.Current.MainWindow.ActualWidth,
                Height = System.Windows.Application.Current.MainWindow.ActualHeight,
            };
            if (generalPromptBox.DataContext is GeneralPromptBoxViewModel viewModel)
            {
                // Define custom verification behavior
                var customVerificationResult = new CustomVerificationResult
                {
                    ReminderInformation = ResourceDictionaryManager.GetResource("Program_NameExists")!
                };
                if (!isRename && isPage)
                {
                    if (!CanAddPage)
                    {
                        ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("OverMaxPageCount")!, ResultType.Error, 3);
                        return;
                    }
                    viewModel.Title = ResourceDictionaryManager.GetResource("Common_Copy_Text")!;
                    viewModel.TextBoxText = CreateCopyPageName(uuid);
                    viewModel.TextBoxCustomVerification = (res) =>
                    {
                        // The same result object is reused on each check. A name passes only when
                        // it exactly matches no existing page name (case-sensitive) and the list
                        // is not null.
                        customVerificationResult.IsVerificationPassed = CurrentPages != null && !CurrentPages.Any(x => x.Name == res);
                        return customVerificationResult;
                    };
                }
                // Only a Confirm result continues. The text box's contents at that moment become
                // the new name.
                viewModel.CallBack = (res) =>
                {
                    if (res == GeneralPromptBoxResultType.Confirm)
                        ShowRenameOrCopyWinConfirm(uuid, viewModel.TextBoxText, isRename, isPage);
                };
            }
            generalPromptBox.ShowDialog();
        }

        /// <summary>
        /// Builds the default copy name as the original name, "_", the localized duplicate text and
        /// the next number. If the list already holds "A_D1" and "A_D2", where D stands for that
        /// text, the result is "A_D3". An unparsable UUID or a page not in the list falls back to
        /// CreatePageName.
        /// </summary>
        private string CreateCopyPageName(string uuid)
        {
            var playListModel = GetPlayListModelAction?.Invoke();
            if (playListModel == null)
            {
                return CreatePageName(playListModel!);
            }

            if (Guid.TryParse(uuid, out var pageUuid))
            {
                var page = CurrentPages?.FirstOrDefault(p => p.Uuid == pageUuid);
                if (page != null)
                {
                    var newPageName = page.Name;
                    if (CurrentPages != null)
                    {
                        newPageName += "_" + ResourceDictionaryManager.GetResource("Program_DuplicateText");
                        var numbers = new List<int>();
                        foreach (var pageItem in CurrentPages)
                        {
                            // Only suffixes that parse as positive integers count, so "A_D2x" and
                            // "A_D0" are ignored.
                            if (pageItem?.Name != null && int.TryParse(GetSuffixAfterPrefix(pageItem.Name, newPageName), out int num) && num > 0)
                            {
                                numbers.Add(num);
                            }
                        }
                        if (numbers.Count > 0)
                        {
                            newPageName += (numbers.Max() + 1).ToString();
                        }
                        else
                        {
                            newPageName += 1.ToString();
                        }
                    }
                    return newPageName;
                }

            }
            return CreatePageName(playListModel);
        }

        /// <summary>
        /// The prefix is escaped, so regex characters in page names such as parentheses or dots
        /// match literally. The method returns everything after the prefix, or an empty string when
        /// the input does not start with it, and int.TryParse rejects an empty string.
        /// </summary>
        static string GetSuffixAfterPrefix(string input, string prefix)
        {
            // 使用正则表达式匹配 prefix 后的全部内容
            string pattern = $@"^{Regex.Escape(prefix)}(.*)";
            try
            {
                Match match = Regex.Match(input, pattern, RegexOptions.None, TimeSpan.FromSeconds(1));
                if (match.Success && match.Groups.Count > 1)
                {
                    return match.Groups[1].Value;
                }
            }
            catch (Exception ex)
            {
                NLogHelper.LogError("GetSuffixAfterPrefix Exception", ex);
            }
            return string.Empty; // 如果没有匹配到，返回空字符串
        }

        /// <summary>
        /// Copies the page in storage under the confirmed name, runs the AI hook, reloads and
        /// rebuilds the strip, selects the copy, then notifies OnPageCopiedAction and updates the
        /// device link. Every other path ends with the failure message at the bottom: an empty
        /// UUID, a non-page request, an unparsable UUID, a failed copy, or a reloaded model that is
        /// null.
        /// </summary>
        private void ShowRenameOrCopyWinConfirm(string uuid, string newName, bool isRename, bool isPage)
        {
            if (!string.IsNullOrEmpty(uuid))
            {
                if (isPage)
                {
                    if (Guid.TryParse(uuid, out var pageUuid))
                    {
                        var playListModel = GetPlayListModelAction?.Invoke();
                        // The new copy's UUID comes back through the out parameter and is used for
                        // the AI hook and for finding the copy's entry after the rebuild.
                        if (playListModel != null && NormalSingleton<PlayListService>.Instance.CopyPage(pageUuid, newName, playListModel.Uuid, out var copiedPageUuid))
                        {
                            AiBeautifyListLifecycleHooks.AfterCopyPage(playListModel.Uuid, pageUuid.ToString(), copiedPageUuid.ToString());
                            var updatedModel = NormalSingleton<PlayListService>.Instance.GetPlayListDataByUuid(playListModel.Uuid);
                            if (updatedModel != null)
                            {
                                OnPlayListModelUpdatedAction?.Invoke(updatedModel);
                                UpdatePages(updatedModel);
                                var copiedPage = CurrentPages?.FirstOrDefault(p => p.Uuid == copiedPageUuid);
                                if (copiedPage != null)
                                {
                                    SelectedPage = copiedPage;
                                    OnPageCopiedAction?.Invoke(copiedPageUuid);
                                }
                                // 更新设备相关节目（如果设备当前操作的是该节目）
                                if (UpdateDeviceRelatedProgramsAction != null && GetDeviceModelAction != null)
                                {
                                    var deviceModel = GetDeviceModelAction();
                                    if (deviceModel != null)
                                    {
                                        NLogHelper.LogDebug("复制页面更新关联关系");
                                        UpdateDeviceRelatedProgramsAction(deviceModel.Sn, playListModel.Uuid);
                                    }
                                }
                                ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Device_RenameSuccess")!, ResultType.Success, 3);
                                return;
                            }
                        }
                        else
                        {
                            ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Device_RenameFailed")!, ResultType.Error, 3);
                            return;
                        }
                    }
                }
            }
            ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Device_RenameFailed")!, ResultType.Error, 3);
        }

        /// <summary>
        /// 页面拖拽数据改变事件处理方法
        /// </summary>
        private void PageDropHandler_DataChanged(object? sender, EventArgs e)
        {
            // Treats the current order of CurrentPages as the authority. Serial numbers are
            // rewritten 1..n, while scene OrderNumber values are 0-based, so the page shown as
            // number 1 gets OrderNumber 0. Only the host's in-memory playlist is changed here, and
            // nothing is written through PlayListService.
            if (CurrentPages == null || GetPlayListModelAction == null)
                return;

            var playListModel = GetPlayListModelAction();
            if (playListModel == null)
                return;

            // 更新页面序号
            for (int i = 0; i < CurrentPages.Count; i++)
            {
                CurrentPages[i].SerialNumber = i + 1;
            }

            // 更新 SceneItems 的顺序
            var sceneItems = playListModel.SceneItems.ToList();
            for (int i = 0; i < CurrentPages.Count; i++)
            {
                var pageInfo = CurrentPages[i];
                var scene = sceneItems.FirstOrDefault(s => s.Uuid == pageInfo.Uuid);
                if (scene != null)
                {
                    // 设置新的序号
                    scene.OrderNumber = i;

                    // 按新顺序重新排列
                    playListModel.SceneItems.Remove(scene);
                    // Each listed scene is moved to index i in turn. Scenes with no entry in the
                    // strip, such as those UpdatePages skipped, end up after all the reordered
                    // ones.
                    playListModel.SceneItems.Insert(i, scene);
                }
            }

            // 触发顺序改变通知
            OnPageOrderChangedAction?.Invoke();
        }

        // 页面顺序改变事件
        public Action? OnPageOrderChangedAction { get; set; }

        /// <summary>
        /// PlayList ViewModel 回调，用于更新当前播放列表数据的缓存。
        /// </summary>
        public Action<PlayListData>? OnPlayListModelUpdatedAction { get; set; }
    }
}
