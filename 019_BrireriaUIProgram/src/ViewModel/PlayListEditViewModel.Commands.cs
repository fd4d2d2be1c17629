/*
 * Carries out edits that the playlist editor triggers: deleting pages, widgets or widget
 * containers that the publish check flags, refreshing Office text widgets after a container drag,
 * renaming a page when its text box loses focus, removing or re-importing the playlist, and the
 * task-center and layout toolbar commands. The handlers share the view model's PlayListModel and
 * SelectedSceneListItem. Most edit paths finish with ProgramRealTimeCheck, so the check results
 * are rebuilt from the edited program. Playlist removal goes through PlayListService and then
 * broadcasts MessageCenter messages so that other views reload.
 */
using BLL.Program;
using Base.MessageCenter;
using Config;
using Microsoft.Practices.Composite.Presentation.Commands;
using Brireria.Base.Log;
using Brireria.Base.TrackingPoint.Models.Enums;
using Brireria.Base.Uitls;
using Brireria.Base.Utils.Helper;
using Brireria.Base.Utils.Models;
using Brireria.Core.Program.Model.Data;
using Brireria.Core.Program.Models.Enums;
using Brireria.Core.Program.Models.JsonModel.Office;
using Brireria.Core.Program.ProgramCheck.Models;
using Brireria.Core.ProgramImport;
using Brireria.UI.Common.Enum;
using Brireria.UI.Common.View;
using Brireria.UI.Common.ViewModel;
using Brireria.UI.Device.ViewModel;
using Brireria.UI.Program.AiBeautify.Editor;
using Brireria.UI.Program.Interfaces;
using Brireria.UI.Program.Models;
using Brireria.UI.Program.View.RightProperty;
using Brireria.UI.Program.ViewModel.RightProperty.Office;
using Brireria.UI.TaskCenter.ViewModel;
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Brireria.UI.Program.ViewModel;

public partial class PlayListEditViewModel : UiDeviceSelectedViewModel, IPlayListCanvasHost, IAiOverlayHost, IAiBeautifyPageDurationSource
{
    /// <summary>
    /// Routes a publish-check error to a deletion by its type, with the page id taken from
    /// PageErrorData.SceneUuid. The five TextAreaChange types from DistanceUndefined to
    /// BroadcastMissing delete the listed widgets. EffectiveTimeRange deletes the whole page.
    /// TodayBroadcastMissing, TodayIsAHoliday and TodayIsADate delete the listed containers.
    /// Undefined, VerticalHorizontal, ChangeTheme and any unlisted type do nothing.
    /// </summary>
    public void OnProgramCheckDeleteAction(ErrorContent errorContent)
    {
        Guid uuid = errorContent.PageErrorData.SceneUuid;
        switch (errorContent.PublishErrorType)
        {
            case PublishErrorType.Undefined:
                break;
            case PublishErrorType.TextAreaChange_VerticalHorizontal:
                break;
            case PublishErrorType.TextAreaChange_DistanceUndefined:
                PublishCheck_DeleteWidget(uuid, errorContent);
                break;
            case PublishErrorType.TextAreaChange_ContentDataError:
                PublishCheck_DeleteWidget(uuid, errorContent);
                break;
            case PublishErrorType.TextAreaChange_NoSpecificData:
                PublishCheck_DeleteWidget(uuid, errorContent);
                break;
            case PublishErrorType.TextAreaChange_TimeMismatch:
                PublishCheck_DeleteWidget(uuid, errorContent);
                break;
            case PublishErrorType.TextAreaChange_BroadcastMissing:
                PublishCheck_DeleteWidget(uuid, errorContent);
                break;
            case PublishErrorType.EffectiveTimeRange:
                PublishCheck_DeletePage(uuid, errorContent);
                break;
            case PublishErrorType.TodayBroadcastMissing:
                PublishCheck_DeleteWidgetContainer(uuid, errorContent);
                break;
            case PublishErrorType.TodayIsAHoliday:
            case PublishErrorType.TodayIsADate:
                PublishCheck_DeleteWidgetContainer(uuid, errorContent);
                break;
            case PublishErrorType.ChangeTheme:
                break;

        }
    }

    private void PublishCheck_DeleteWidget(
        Guid sceneUuid,
        ErrorContent errorContent)
    {
        // Each error entry names one container and one widget, and the ids are passed on as
        // strings. An empty list deletes nothing, but the check still reruns below.
        foreach (var error in errorContent.ErrorDataLists)
        {
            Guid widgetContainerId = error.WidgetContainerUuid;
            Guid widgetId = error.WidgetUuid;
            DeleteAllPlaylistWidgetById(sceneUuid.ToString(), widgetContainerId.ToString(), widgetId.ToString());
        }
        // Rechecks once, after all the deletions, rather than once for each widget.
        ProgramRealTimeCheck();
    }

    private void PublishCheck_DeletePage(
        Guid sceneUuid,
        ErrorContent errorContent)
    {
        // Repeats the dispatcher's type test, so that a call with any other error type deletes no
        // page.
        if (errorContent.PublishErrorType != PublishErrorType.EffectiveTimeRange)
        {
            return;
        }

        // True when the page to delete is the one open in the editor. Only in that case is the
        // last-page guard below applied.
        bool script = SelectedSceneListItem?.Uuid == sceneUuid;

        if (PlayListModel != null)
        {
            if (script && SelectedSceneListItem != null)
            {
                // Refuses to delete the open page when it is the only page left, because the
                // editor needs a selected page.
                if (PlayListModel.SceneItems.Count <= 1)
                {
                    ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("PublishCheck_Tips_PageOnlyOne_CannotDelete"), ResultType.Error);
                    return;
                }

                // The open page is removed and saved with SaveData(false, false). A page that is
                // not open is saved with SaveData(true, false).
                DeletePageByUuid(sceneUuid);
                SaveData(false, false);
            }
            else
            {
                DeletePageByUuid(sceneUuid);
                SaveData(true, false);
            }
            // The container settings panel holds its own page list. It is rebuilt, and its
            // selection is restored when it survived. If the deleted page was selected, the first
            // remaining page is chosen, or null when none are left.
            if (WidContainerSettingControlViewModel != null)
            {
                var selectedPageId = WidContainerSettingControlViewModel.SelectedPage?.Uuid;
                WidContainerSettingControlViewModel.UpdatePages(PlayListModel);
                if (selectedPageId == sceneUuid)
                {
                    WidContainerSettingControlViewModel.SelectedPage = WidContainerSettingControlViewModel.CurrentPages?.FirstOrDefault();
                }
                else if (selectedPageId != null)
                {
                    WidContainerSettingControlViewModel.SetSelectedPage(selectedPageId.Value);
                }
            }
            ProgramRealTimeCheck();
        }
    }

    private void DeletePageByUuid(Guid sceneUuid)
    {
        // Looks up the page by Uuid. An unknown id removes nothing and records no tracking event.
        SceneData? scene = PlayListModel?.SceneItems.FirstOrDefault(x => x.Uuid == sceneUuid);
        if (scene != null)
        {
            PlayListModel?.SceneItems.Remove(scene);
            // Records a PageDelete tracking event, using an empty name when the page has no Page.
            TrackMediaEdit(MediaTypeManagerOperationType.PageDelete, scene.Page?.Name ?? string.Empty,string.Empty);
        }
    }

    private void PublishCheck_DeleteWidgetContainer(
        Guid sceneUuid,
        ErrorContent errorContent)
    {
        // Acts only for the three "today" error types and ignores every other type.
        if (errorContent.PublishErrorType != PublishErrorType.TodayBroadcastMissing
            && errorContent.PublishErrorType != PublishErrorType.TodayIsAHoliday
            && errorContent.PublishErrorType != PublishErrorType.TodayIsADate)
        {
            return;
        }

        // ToList collects every container id before any deletion runs. A container listed twice is
        // passed to the delete call twice.
        foreach (var widgetContainerId in errorContent.ErrorDataLists.Select(x => x.WidgetContainerUuid).ToList())
        {
            DeleteAllWidgetContainerById(sceneUuid.ToString(), widgetContainerId.ToString());
        }
        ProgramRealTimeCheck();
    }

    /// <summary>
    /// Ignores drag results when nothing is passed in or no page is selected. The dragged container
    /// is found by comparing its Uuid string with result.Id.
    /// </summary>
    public void OnDragInfoChanged(qt.DragInfoChangedResult result)
    {
        if (result == null || SelectedSceneListItem == null)
        {
            return;
        }
        WidgetContainerData? currentContainer = SelectedSceneListItem.Page.WidgetContainers.FirstOrDefault(container => container.Uuid.ToString() == result.Id);
        UpdateOfficeLayoutReload(currentContainer, result);
    }

    /// <summary>
    /// Runs only for a known container whose drag has a Released rectangle. Inside it, only widgets
    /// whose Type is OFFICETEXT are touched.
    /// </summary>
    private void UpdateOfficeLayoutReload(WidgetContainerData? currentContainer, qt.DragInfoChangedResult result)
    {
        if (currentContainer == null || result.Released == null)
        {
            return;
        }
        foreach (WidgetData widget in currentContainer.Contents.Widgets)
        {
            if (widget.Type != MediaTypeEnum.OFFICETEXT.ToString())
            {
                continue;
            }
            // Stamps the playlist canvas size on the widget layout, or 0 when no playlist is
            // loaded.
            widget.Layout.screenWidth = PlayListModel?.Width ?? 0;
            widget.Layout.screenHeight = PlayListModel?.Height ?? 0;
            // Uses the size to tell whether anything changed. For example, with OldLayout at
            // 800x600 and a release at 800x600, the widget is skipped. With OldLayout at 640x480,
            // the new x, y, width and height are written and the pages are reloaded. A move that
            // keeps the same size leaves Layout unchanged here.
            if (widget.OldLayout.width == result.Released.Width.ToString() && widget.OldLayout.height == result.Released.Height.ToString())
            {
                widget.OldLayout.width = result.Released.Width.ToString();
                widget.OldLayout.height = result.Released.Height.ToString();
                continue;
            }
            // Records the released size as the new OldLayout before applying it, so a later drag
            // to the same size is skipped.
            widget.OldLayout.width = result.Released.Width.ToString();
            widget.OldLayout.height = result.Released.Height.ToString();
            widget.Layout.Setxyzwh(
                result.Released.X.ToString(),
                result.Released.Y.ToString(),
                result.Released.Width.ToString(),
                result.Released.Height.ToString());
            // Hyperlink text has no rendered page images, so only the other Office types get their
            // property panel's picture list rebuilt for the new size.
            OfficeData? metadata = widget.GetMetadata<OfficeData>();
            if (metadata != null && metadata.OfficeType != OfficeDataType.HyperlinkText)
            {
                UserControl? userControl = RightPropertyControlManager.Instance.GetOrCreatePropertyControl(
                    widget,
                    ProgramRealTimeCheck);// 获取现有控件
                if (userControl != null)
                {
                    // The panel's DataContext decides the reload. Word, Excel and PDF view models
                    // are tried in turn, and at most one of them matches.
                    if (userControl.DataContext is WordPropertyControlViewModel wordPropertyControlViewModel)
                    {
                        wordPropertyControlViewModel.ReloadOfficePictureList();
                        continue;
                    }
                }
                if (userControl != null)
                {
                    if (userControl.DataContext is ExcelPropertyControlViewModel excelPropertyControlViewModel)
                    {
                        excelPropertyControlViewModel.ReloadOfficePictureList();
                        continue;
                    }
                }
                if (userControl != null)
                {
                    if (userControl.DataContext is PdfPropertyControlViewModel pdfPropertyControlViewModel)
                    {
                        pdfPropertyControlViewModel.ReloadOfficePictureList();
                    }
                }
            }
        }
    }

    public ICommand LostFocusCommand
    {
        get
        {
            // A new command object is built each time the property is read, unlike the cached
            // commands below. The parameter is the rename TextBox, and its Tag must hold PageData.
            return new DelegateCommand<object>(param =>
            {
                NLogHelper.LogInfo(LogModuleType.Program, "焦点丢失开始页面重命名");
                if (SelectedSceneListItem == null)
                {
                    NLogHelper.LogInfo(LogModuleType.Program, "页面重命名-SelectedSceneListItem == null");
                    return;
                }
                TextBox? txtBox = param as TextBox;
                if (txtBox != null)
                {
                    string oldName = SelectedSceneListItem.Page.Name;
                    // An unchanged name, or a box not bound to a page, ends the rename without any
                    // message.
                    if (txtBox == null || oldName == txtBox.Text || !(txtBox.Tag is PageData))
                    {
                        NLogHelper.LogDebug(LogModuleType.Program, $"页面重命名- name={oldName}- {txtBox == null}");
                        return;
                    }
                    // The text is trimmed here, but the comparison with the old name above used
                    // the untrimmed text.
                    string newName = txtBox.Text.Trim();
                    NLogHelper.LogInfo(LogModuleType.Program, "页面重命名- newName=" + newName);
                    if (string.IsNullOrEmpty(newName))
                    {
                        NLogHelper.LogInfo(LogModuleType.Program, "页面重命名- Common_RenameEmpty");
                        ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Common_RenameEmpty"), ResultType.Error);
                        // UpdateTarget pulls the text back from the binding source, so the
                        // rejected input is replaced by the stored name.
                        txtBox.GetBindingExpression(TextBox.TextProperty)?.UpdateTarget();
                        return;
                    }
                    // Allows 1 to 64 characters: letters, digits, combining marks, space and
                    // ~!@#$^&-_+=. only. For example, "Lobby 2" passes but "A/B" fails on the
                    // slash.
                    if (!RegexHelper.IsTryMatch(newName, @"^[\p{L}\p{N}\p{M} ~!@#\$^&\-_+=.]{1,64}$", System.Text.RegularExpressions.RegexOptions.None))
                    {
                        NLogHelper.LogInfo(LogModuleType.Program, "页面重命名- Common_RenameFailed");
                        ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Common_RenameFailed"), ResultType.Error);
                        txtBox.GetBindingExpression(TextBox.TextProperty)?.UpdateTarget();
                        return;
                    }
                    // Page names must be unique within this playlist, so the service is asked
                    // about this playlist's Uuid.
                    bool isExists = NormalSingleton<PlayListService>.Instance.CheckPageNameIsExists(this.PlayListModel?.Uuid.ToString(), newName);
                    if (isExists)
                    {
                        NLogHelper.LogInfo(LogModuleType.Program, "页面重命名- Program_NameExists");
                        ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Program_NameExists"), ResultType.Error);
                        txtBox.GetBindingExpression(TextBox.TextProperty)?.UpdateTarget();
                        return;
                    }
                    if (SelectedSceneListItem != null)
                    {
                        NLogHelper.LogDebug(LogModuleType.Program, "页面重命名- SelectedSceneListItem != null");
                        // Writes the name to the model and persists it before updating the
                        // container settings panel, so both show the saved name.
                        SelectedSceneListItem.Page.Name = newName;
                        SaveData(true, false);
                        if (WidContainerSettingControlViewModel != null && SelectedSceneListItem != null)
                        {
                            WidContainerSettingControlViewModel.UpdatePageName(SelectedSceneListItem.Uuid, newName);
                        }
                        NLogHelper.LogDebug(LogModuleType.Program, "页面重命名- Device_RenameSuccess");
                        ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Device_RenameSuccess"), ResultType.Success);
                        return;
                    }
                    NLogHelper.LogDebug(LogModuleType.Program, "页面重命名- Device_RenameFailed");
                    ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Device_RenameFailed"), ResultType.Error);
                }
            }, (arg) => true);
        }
    }

    public ICommand CancelCommand
    {
        get
        {
            // The command is created on first read and then reused. Its CanExecute always returns
            // true.
            return _CancelCommand ?? (_CancelCommand = new DelegateCommand<object>(
                OnCancelCommand,
                arg => { return true; }));
        }
    }

    /// <summary>
    /// Asks for confirmation before discarding the playlist. Its uuid and name are read before the
    /// dialog opens. If the dialog has no DialogBoxViewModel, no dialog is shown and nothing is
    /// deleted.
    /// </summary>
    public void OnCancelCommand(object obj)
    {
        string playListUuid = PlayListModel?.Uuid ?? "";
        string playListName = PlayListModel?.Name ?? "";
        DialogWindow dialogWindow = new DialogWindow(true);
        var viewmodel = dialogWindow.DataContext as DialogBoxViewModel;
        if (viewmodel != null)
        {
            viewmodel.SetDialogType(DialogType.Confirm);
            // The playlist name is placed in quotes in the first tip. A missing resource string is
            // formatted as an empty string.
            viewmodel.Content = string.Format(ResourceDictionaryManager.GetResource("Program_CancelTip1") ?? "", "\"" + playListName + "\"");
            viewmodel.ContentTip = ResourceDictionaryManager.GetResource("Program_CancelTip2");
            viewmodel.TipsVisibility = Visibility.Visible;
            viewmodel.ConfirmCallback = () =>
            {
                // Cancels any import from a device that is still filling this playlist before the
                // playlist is deleted.
                if (ImportTask != null)
                {
                    NormalSingleton<ProgramImportFromDeviceTaskManager>.Instance.CancelTask(ImportTask);
                }
                // The temp folder is removed and the messages are sent only when the service
                // reports that the delete succeeded.
                if (NormalSingleton<global::BLL.Program.PlayListService>.Instance.DeletePlayList(playListUuid))
                {
                    FileHelper.DeleteDirectory(Path.Combine(CommonFolderHelper.TempFolder, playListName));
                    NLogHelper.LogDebug(LogModuleType.Program, "节目测试：OnCancelCommand");
                    // PlayListRefresh carries the deleted uuid so that listeners can reload.
                    // DeleteLocalMedia is sent with no payload.
                    global::Base.MessageCenter.MessageCenter.Instance.Publish(this, new global::Base.MessageCenter.MessageEventArgs("PlayListRefresh", playListUuid, true));
                    global::Base.MessageCenter.MessageCenter.Instance.Publish(this, new global::Base.MessageCenter.MessageEventArgs("DeleteLocalMedia", null, null));
                }
            };
            dialogWindow.ShowDialog();
        }
    }

    public ICommand AgainImportCommand
    {
        get
        {
            return _againImportCommand ?? (_againImportCommand = new DelegateCommand<object>(
                OnAgainImportCommand,
                arg => { return true; }));
        }
    }
    /// <summary>
    /// Restarts a device import: the task is taken out of the manager, Reset, and then queued
    /// again. Without an ImportTask, the call only logs a message.
    /// </summary>
    public void OnAgainImportCommand(object obj)
    {
        if (ImportTask == null)
        {
            NLogHelper.LogInfo(LogModuleType.Program, "OnAgainImportCommand ImportTask is null");
            return;
        }
        NormalSingleton<ProgramImportFromDeviceTaskManager>.Instance.RemoveTask(ImportTask);
        ImportTask.Reset();
        NormalSingleton<ProgramImportFromDeviceTaskManager>.Instance.AddTask(ImportTask);
    }


    public ICommand DeleteCommand
    {
        get
        {
            return _deleteCommand ?? (_deleteCommand = new DelegateCommand<object>(
                OnDeleteCommand,
                arg => { return true; }));
        }
    }

    /// <summary>
    /// Deletes the playlist without confirmation or import cancel. Unlike cancel, it does not send
    /// DeleteLocalMedia.
    /// </summary>
    public void OnDeleteCommand(object obj)
    {
        string playListUuid = PlayListModel?.Uuid ?? "";
        string playListName = playListModel?.Name ?? "";
        if (NormalSingleton<global::BLL.Program.PlayListService>.Instance.DeletePlayList(playListUuid))
        {
            FileHelper.DeleteDirectory(Path.Combine(CommonFolderHelper.TempFolder, playListName));
            NLogHelper.LogDebug(LogModuleType.Program, "节目测试：OnDeleteCommand");
            global::Base.MessageCenter.MessageCenter.Instance.Publish(this, new global::Base.MessageCenter.MessageEventArgs("PlayListRefresh", playListUuid, true));
        }
    }

    public ICommand PublishingTaskCenterClickCommand
    {
        get
        {
            return _publishingTaskCenterClickCommand ?? (_publishingTaskCenterClickCommand = new DelegateCommand<object>(
                OnPublishingTaskCenterClickCommand,
                arg => { return true; }));
        }
    }

    public void OnPublishingTaskCenterClickCommand(object obj)
    {
        // Asks the task center to show its running-tasks tab.
        global::Base.MessageCenter.MessageCenter.Instance.Publish(this, new MessageEventArgs($"TaskCenterShowMessage", TableItemIndex.Running));
    }

    public ICommand PublishErrorTaskCenterClickCommand
    {
        get
        {
            return _publisherrorTaskCenterClickCommand ?? (_publisherrorTaskCenterClickCommand = new DelegateCommand<object>(
                OnPublishErrorTaskCenterClickCommand,
                arg => { return true; }));
        }
    }

    public void OnPublishErrorTaskCenterClickCommand(object obj)
    {
        // Hides the task-error banner and brings back the scene toolbar before the task center
        // opens on its exception tab.
        IsShowTaskError = false;
        IsShowSenceToolBar = true;
        global::Base.MessageCenter.MessageCenter.Instance.Publish(this, new MessageEventArgs($"TaskCenterShowMessage", TableItemIndex.Exception));
    }

    public ICommand ToolbarCommand
    {
        get
        {
            return _toolbarCommand ?? (_toolbarCommand = new DelegateCommand<object>(
                OnToolbar,
                arg => { return true; }));
        }
    }

    /// <summary>
    /// The parameter is turned into a ProgramEditToolbarType from its ToString text. Enum.TryParse
    /// also accepts numeric text, so a number with no named value reaches the default branch.
    /// </summary>
    private void OnToolbar(object obj)
    {
        if (obj == null || this.playListModel == null)
        {
            NLogHelper.LogError(LogModuleType.Program, "ProgramEdit OnToolbar obj or playListModel is null", null);
            return;
        }
        
        if (!Enum.TryParse(obj.ToString(), out ProgramEditToolbarType type))
        {
            NLogHelper.LogError(LogModuleType.Program, $"ProgramEdit OnToolbar invalid enum value: {obj}", null);
            return;
        }

        // Any exception from a handler is logged and swallowed, so a failed toolbar action does
        // not reach the UI.
        try
        {
            switch (type)
            {
                case ProgramEditToolbarType.Clear:
                    ClearWidgetContainers();
                    break;
                case ProgramEditToolbarType.Delete:
                    OnDeleteWidgetContainer();
                    break;
                case ProgramEditToolbarType.UpZorder:
                    UpSelectWidgetContainer();
                    break;
                case ProgramEditToolbarType.DownZorder:
                    DownSelectWidgetContainer();
                    break;
                case ProgramEditToolbarType.TopZorder:
                    TopSelectWidgetContainer();
                    break;
                case ProgramEditToolbarType.BottomZorder:
                    BottomSelectWidgetContainer();
                    break;
                case ProgramEditToolbarType.Full:
                    //布满窗口
                    SetSelectWidgetContainerLayout(0, 0, (int)playListModel.Width, (int)playListModel.Height);
                    // Only Full and VFull report the new height to
                    // OnContainerLayoutHeightPropertyChanged. HFull changes no height.
                    OnContainerLayoutHeightPropertyChanged((int)playListModel.Height);
                    break;
                case ProgramEditToolbarType.VFull:
                    //垂直布满
                    SetSelectWidgetContainerLayout(-1, 0, -1, (int)playListModel.Height);
                    OnContainerLayoutHeightPropertyChanged((int)playListModel.Height);
                    break;
                case ProgramEditToolbarType.HFull:
                    //水平布满
                    SetSelectWidgetContainerLayout(0, -1, (int)playListModel.Width, -1);
                    break;
                case ProgramEditToolbarType.VTop:
                    SetSelectWidgetContainerLayout(-1, 0, -1, -1);
                    break;
                case ProgramEditToolbarType.VCenter:
                    // Centre and far-edge alignment are left to separate helpers, while top and
                    // left edges are set directly with 0.
                    HandleVerticalCenter();
                    break;
                case ProgramEditToolbarType.VBottom:
                    HandleVerticalBottom();
                    break;
                case ProgramEditToolbarType.HLeft:
                    SetSelectWidgetContainerLayout(0, -1, -1, -1);
                    break;
                case ProgramEditToolbarType.HCenter:
                    HandleHorizontalCenter();
                    break;
                case ProgramEditToolbarType.HRight:
                    HandleHorizontalRight();
                    break;
                // Less, More, OriginalSize and AutoFit are accepted but change nothing in this
                // handler.
                case ProgramEditToolbarType.Less:
                    // 无操作
                    break;
                case ProgramEditToolbarType.More:
                    // 无操作
                    break;
                case ProgramEditToolbarType.OriginalSize:
                    // 无操作
                    break;
                case ProgramEditToolbarType.AutoFit:
                    // 无操作
                    break;
                default:
                    NLogHelper.LogError(LogModuleType.Program, $"ProgramEdit OnToolbar unknown toolbar type: {type}", null);
                    break;
            }
        }
        catch (Exception ex)
        {
            NLogHelper.LogError(LogModuleType.Program, $"ProgramEdit OnToolbar exception: {ex.Message}", ex);
        }
    }
}
