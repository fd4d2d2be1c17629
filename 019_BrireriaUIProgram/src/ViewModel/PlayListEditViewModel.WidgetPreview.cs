/*
 * Handles the canvas side of the playlist editor: adding window containers to a scene page,
 * building a live preview for each widget, reacting to canvas selection and double-clicks,
 * following the device picked in the tree, and publishing. A new container gets a unique numbered
 * name and a z-order above the selected page's current top. Its layout is computed from percentage
 * borders of the program size, and it is stored in the page before its preview is made. The
 * layout's callback pushes later X/Y/W/H edits to the container preview and saves. Publishing
 * first waits for the HTML editor to persist, then updates related programs and takes a page
 * screenshot before handing off to the publisher or the batch window.
 */
using Microsoft.Practices.Composite.Presentation.Commands;
using System.Collections.ObjectModel;
using System.Data;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows.Media.Animation;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using BLL.Program;
using Config;
using Brireria.Core.Program.Model.Data;
using Brireria.Base.Log;
using Brireria.Base.TrackingPoint.Models.Enums;
using Brireria.Base.Utils.Helper;
using Brireria.Bll.Model.Device;
using Brireria.Base.Utils.Models;
using brireria.Core.Device.Model.Device;
using Brireria.Core.Program.Models.Enums;
using Brireria.Core.Program.Publish;
using Brireria.UI.Common;
using Brireria.UI.Common.Helper;
using Brireria.UI.Common.ViewModel;
using Brireria.UI.Program.AiBeautify.Editor;
using Brireria.UI.Program.Models;
using Brireria.UI.Program.View;
using Brireria.UI.Program.View.BottomTab;
using Brireria.UI.Program.ViewModel.BottomTab;
using Brireria.UI.Program.ViewModel.RightProperty;
using Brireria.UI.Program.ViewModel.RightProperty.Text;
using Brireria.UI.Program.ViewModel.RightProperty.Weather;
using Brireria.Core.Program.Model;
using Brireria.Core.Program.Models;
using Brireria.Core.Program.Models.Enums;
using Brireria.Core.Program.Models.JsonModel;
using Brireria.UI.Program.AiBeautify;
using Brireria.UI.Program.AiBeautify.Editor;
using Brireria.UI.Program.Interfaces;
using Brireria.UI.Program.qt;
using Brireria.UI.Program.View;

#region



#endregion

namespace Brireria.UI.Program.ViewModel;

public partial class PlayListEditViewModel : UiDeviceSelectedViewModel, IPlayListCanvasHost, IAiOverlayHost,
    IAiBeautifyPageDurationSource
{
    /// <summary>
    /// With layout null, border supplies the position as percentages of the program size. A zOrder
    /// of -1 puts the new container above all others.
    /// </summary>
    /// <summary>Adds a window laid out by the given layout border.</summary>
    private void AddWidgetConToEditArea(SceneData sceneData, MediaTypeEnum obj, LayoutBorder useLayout)
    {
        // The defaults of the full overload leave addPreview true, so a window added from a layout
        // border gets its preview at once.
        AddWidgetConToEditArea(sceneData, obj, border: useLayout);
    }

    private void AddWidgetConToEditArea(SceneData sceneData, MediaTypeEnum obj, Layout layout = null,
        int zOrder = -1, bool addPreview = true, LayoutBorder border = null)
    {
        // With no scene, nothing is created: no data, no name number and no preview.
        if (sceneData is null) return;

        #region 懒加载

        if (SelectedSceneListItem != null)
        {
            // Both a null and an empty collection on the selected page are replaced by a fresh
            // collection. This touches SelectedSceneListItem, which need not be the sceneData
            // passed in.
            if (SelectedSceneListItem?.Page.WidgetContainers == null ||
                SelectedSceneListItem?.Page.WidgetContainers.Count == 0)
                SelectedSceneListItem.Page.WidgetContainers = new ObservableCollection<WidgetContainerData>();
        }

        #endregion

        // The cast keeps only the low 8 bits of the enum value before turning it back into the
        // enum; the member's name is what gets stored as WCtype.
        MediaTypeEnum result = (MediaTypeEnum)(byte)Convert.ToInt32(obj);

        // ZOrder -1 resolves against the selected page, not sceneData. For example, containers
        // with z-orders 0, 2 and 5 give 6, and an empty page gives 1.
        WidgetContainerData widgetContainerData = new()
        {
            Uuid = Guid.NewGuid(),
            WCtype = result.ToString(),
            Name = ResourceDictionaryManager.GetResource("GeneralWindow"),
            ZOrder = zOrder == -1 ? GetZorderList() + 1 : zOrder
        };
        // With no layout passed, the container's own Layout object is filled in place from border,
        // so border must be non-null on that path.
        if (layout == null)
            SetMediaLayout(widgetContainerData.Layout, border);
        else
            widgetContainerData.Layout = layout;

        // This repeats the screen size even for a passed-in layout; with no program loaded both
        // become 0 and SetMediaLayout has left the position untouched.
        widgetContainerData.Layout.screenHeight = playListModel?.Height ?? 0;
        widgetContainerData.Layout.screenWidth = playListModel?.Width ?? 0;
        // Later edits reported through this callback reach RaiseDragHelperAndSelectImage, which
        // moves the container's preview and saves.
        widgetContainerData.Layout.CallBack = RaiseDragHelperAndSelectImage;

        // The data is added and named before the preview is built.
        AddWidgetContanerData(sceneData, widgetContainerData);

        if (addPreview) AddWidgetContainerPreview(widgetContainerData);
    }


    /// <summary>
    /// Builds a unique name by stripping the digits from the base name, then appending one more
    /// than the highest number among the existing names that contain the base. For example, with
    /// "Window1" and "Window3" on the page, a new "Window" becomes "Window4". Matching is by
    /// substring, so "MyWindow7" also counts toward the base "Window".
    /// </summary>
    private static void AddWidgetContanerData(SceneData sceneData, WidgetContainerData widgetContainer)
    {
        if (sceneData is null) return;
        var num = 0;
        // The match has a one-second timeout. Replace removes every occurrence of the first digit
        // run, so "A12B12" becomes "AB".
        Regex regex = new Regex("\\d+", RegexOptions.None, TimeSpan.FromSeconds(1.0));
        if (regex.IsTryMatch(widgetContainer.Name))
            widgetContainer.Name = widgetContainer.Name.Replace(regex.Match(widgetContainer.Name).Value, "");

        if (sceneData.Page.WidgetContainers.Count > 0)
        {
            if (sceneData.Page.WidgetContainers.Any(x => x.Name.Contains(widgetContainer.Name)))
            {
                // Names that do not contain the base, or contain no digits, count as 0. If every
                // match has no number, the result is base + "1".
                num = sceneData.Page.WidgetContainers.Max(x =>
                {
                    if (!x.Name.Contains(widgetContainer.Name)) return 0;

                    var val = regex.Match(x.Name).Value;
                    return val == "" ? 0 : Convert.ToInt32(val);
                });
                widgetContainer.Name = widgetContainer.Name + (num + 1);
            }
            else
            {
                // Here += appends the text "1" to the string, so "Window" becomes "Window1".
                widgetContainer.Name += 1;
            }
        }
        else
        {
            widgetContainer.Name += 1;
        }

        sceneData.Page.WidgetContainers.Add(widgetContainer);
    }

    /// <summary>
    /// Returns the highest ZOrder on the selected page, or 0 when there is no page or no container;
    /// a null entry counts as 0.
    /// </summary>
    private int GetZorderList()
    {
        var all = new List<int>();
        if (SelectedSceneListItem?.Page is null) return 0;

        var list = SelectedSceneListItem.Page.WidgetContainers.Select(x => x?.ZOrder ?? 0).ToList();
        all.TryAddAll(list);

        if (all.Count == 0) return 0;

        return all.Max();
    }

    /// <summary>
    /// Turns percentage borders into whole pixels, stored as strings, plus the maximum values an
    /// edit may reach. For example, on a 1920-wide program, PercentX 25 gives x "480" and
    /// PercentWidth 50 gives width "960", so XMax = 1920 − 960 = 960 and WMax is the full 1920.
    /// </summary>
    private void SetMediaLayout(Layout layout, LayoutBorder border)
    {
        if (playListModel is null) return;

        layout.screenHeight = playListModel.Height;
        layout.screenWidth = playListModel.Width;
        layout.x = ((int)(border.PercentX * playListModel.Width / 100.0)).ToString();
        layout.y = ((int)(border.PercentY * playListModel.Height / 100.0)).ToString();
        layout.width = ((int)(border.PercentWidth * playListModel.Width / 100.0)).ToString();
        layout.height = ((int)(border.PercentHeight * playListModel.Height / 100.0)).ToString();
        layout.XMax = Convert.ToInt32(layout.screenWidth - Convert.ToInt32(layout.width));
        layout.YMax = Convert.ToInt32(layout.screenHeight - Convert.ToInt32(layout.height));
        layout.WMax = Convert.ToInt32(layout.screenWidth - 0.0);
        layout.HMax = Convert.ToInt32(layout.screenHeight - 0.0);
    }

    /// <summary>
    /// Keeps the selected container's screen bounds equal to the current program size, so that its
    /// limits follow a resolution change.
    /// </summary>
    private void UpdateContainerSelectedScreenSize()
    {
        if (ContainerSelected?.Layout != null && playListModel != null)
        {
            ContainerSelected.Layout.screenHeight = playListModel.Height;
            ContainerSelected.Layout.screenWidth = playListModel.Width;
        }
    }

    /// <summary>
    /// The container id may be either the container's Uuid text or the native string behind its
    /// WinId. Canvas-edit hiding is suppressed for the whole call, and the end is always scheduled
    /// in finally.
    /// </summary>
    public void OnSelectWidget(string selectWidgetContainerId, string selectWidgetId)
    {
        // An empty id with a container selected still runs: no Uuid text equals "", so the current
        // container restarts its preview and is deselected.
        if (ContainerSelected == null && string.IsNullOrEmpty(selectWidgetContainerId)) return;
        this.AiResize.BeginSuppressCanvasEditHide();
        try
        {
            isSelectRelated = false;
            if (ContainerSelected != null)
                if (ContainerSelected.Uuid.ToString() != selectWidgetContainerId)
                {
                    // Leaving a container restarts that container's preview before the selection
                    // moves on.
                    qt.PreviewManager.Instance.GetContainerPreview(ContainerSelected.Uuid.ToString())?.StartPreview();
                    ContainerSelected = null;
                }

            if (SelectedSceneListItem != null)
            {
                // Marshal.PtrToStringAnsi yields null for a zero WinId, which never equals the id,
                // so such containers match by Uuid only.
                var foundData = SelectedSceneListItem.Page.WidgetContainers.FirstOrDefault(x =>
                    x.Uuid.ToString() == selectWidgetContainerId ||
                    selectWidgetContainerId == Marshal.PtrToStringAnsi(x.WinId));
                if (foundData is not null)
                {
                    ContainerSelected = foundData;
                    UpdateContainerSelectedScreenSize();
                    // An unknown or empty widget id falls back to the first widget of the
                    // container, and to null when it has none.
                    SelectedWidgetItem = ContainerSelected.Contents.Widgets.FirstOrDefault(x => x.Uuid.ToString() == selectWidgetId) ??
                                         ContainerSelected.Contents.Widgets.FirstOrDefault();
                    GetJtProtocolModels();
                }
            }

            // _conHeight tracks the selected container's height and is 0 when nothing is selected.
            _conHeight = ContainerSelected?.Layout.heightNum ?? 0;
            ProgramRealTimeCheck();

            // isSelectRelated is set only once the new selection and its side effects are
            // complete.
            isSelectRelated = true;
        }
        finally
        {
            this.AiResize.ScheduleEndSuppressCanvasEditHide();
        }
    }

    public void OnCurrentWidgetChanged(string id)
    {
        if (string.IsNullOrEmpty(id)) return;

        if (ContainerSelected is null) return;
    }

    /// <summary>
    /// A double-click is handed to the open database, table or text property panel. Otherwise the
    /// selected container is stretched over the whole program, e.g. 0,0 to 1920×1080 on a 1920×1080
    /// program, and the new height is announced.
    /// </summary>
    public void OnWidgetDoubleClick(string selectedWidgetId)
    {
        if (playListModel is null)
        {
            return;
        }

        //这边就属于如果控件属性界面中当前需要和窗口缩放绑定，则双击后不是判定是否属于选择控件，而是按照程序的大小进行铺满
        if (this.CurrentControl is UserControl currentUserControl &&
            currentUserControl.DataContext is WidgetPropertyBaseViewModel widgetPropertyBaseViewModel &&
            (widgetPropertyBaseViewModel is DataBasePropertyControlViewModel
             || widgetPropertyBaseViewModel is TablePropertyControlViewModel
             || widgetPropertyBaseViewModel is TextPropertyBaseViewModel))
        {
            widgetPropertyBaseViewModel.OnWidgetDoubleClick();
            return;
        }

        //直接铺满窗口
        SetSelectWidgetContainerLayout(0, 0, (int)playListModel.Width, (int)playListModel.Height);
        OnContainerLayoutHeightPropertyChanged((int)playListModel.Height);
    }

    /// <summary>
    /// Type is matched without regard to case. The new value is read back from the layout's numeric
    /// fields, not from Value. While a drag is running it returns before touching the preview or
    /// saving, and an unknown Type skips the preview but still saves.
    /// </summary>
    private void RaiseDragHelperAndSelectImage(string Type, int Value)
    {
        qt.MediaWidgetBase? mediaWidgetBase = null;
        if (ContainerSelected?.Layout == null) return;

        mediaWidgetBase = qt.PreviewManager.Instance.GetContainerPreview(ContainerSelected.Uuid.ToString());
        var layout = ContainerSelected.Layout;

        if (IsDruging) return;

        switch (Type.ToUpper())
        {
            case "X":
                mediaWidgetBase?.SetWidgetX((float)layout.xNum);
                break;
            case "Y":
                mediaWidgetBase?.SetWidgetY((float)layout.yNum);
                break;
            case "W":
                mediaWidgetBase?.SetWidgetWidth((float)layout.widthNum);
                break;
            case "H":
                mediaWidgetBase?.SetWidgetHeight((float)layout.heightNum);
                break;
        }

        SaveData(true, false);
        this.AiResize.OnCanvasEdited(true);
    }

    /// <summary>
    /// Adds the preview of a widget loaded with its page: the renderer has not made the control yet,
    /// so it is created, and it is not selected.
    /// </summary>
    private void AddWidgetPreview(nint containerId, WidgetData widget, bool? isLoad)
    {
        AddWidgetPreview(containerId, widget, isSelect: false, isCreate: true);
    }

    /// <summary>
    /// Maps the widget's Type text to a preview class, registers it with the preview manager under
    /// the widget Uuid, and selects it only after registering. A type with no case leaves
    /// widgetPreview null, so nothing is registered or selected.
    /// </summary>
    private void AddWidgetPreview(nint containerId, WidgetData widget, bool isSelect = false, bool isCreate = true)
    {
        qt.WidgetPreviewBase? widgetPreview = null;
        // When parsing fails, result holds the enum's default value, which then goes through the
        // same switch.
        Enum.TryParse<MediaTypeEnum>(widget.Type, out var result);
        switch (result)
        {
            case MediaTypeEnum.PICTURE:
                widgetPreview = new qt.widgets.PictureWidgetPreview(containerId, widget, isCreate);
                break;
            case MediaTypeEnum.VIDEOM:
                widgetPreview = new qt.widgets.VideoThumbWidgetPreview(containerId, widget, isCreate);
                break;
            case MediaTypeEnum.GIF:
                widgetPreview = new qt.widgets.GifWidgetPreview(containerId, widget, isCreate);
                break;
            case MediaTypeEnum.WIDGET_REALTIME:
                widgetPreview = new qt.widgets.RealTimeWidgetPreview(containerId, widget, isCreate);
                break;
            case MediaTypeEnum.WIDGET_SIMPLEWEATHER:
                widgetPreview = new qt.widgets.SimpleWeatherWidgetPreview(containerId, widget, isCreate);
                break;
            case MediaTypeEnum.TEXT:
                // Text widgets in a JT program use the JT text preview instead of the normal one.
                if(IsJtProgram)
                {
                    widgetPreview = new qt.widgets.JtTextWidgetPreview(containerId, widget, isCreate);
                }
                else
                {
                    widgetPreview = new qt.widgets.TextWidgetPreview(containerId, widget, isCreate);
                }
                break;
            case MediaTypeEnum.DOCUMENT:
                widgetPreview = new qt.widgets.DocumentWidgetPreview(containerId, widget, isCreate);
                break;
            case MediaTypeEnum.WIDGET_COLOR_TEXT:
                widgetPreview = new qt.widgets.ColorTextWidgetPreview(containerId, widget, isCreate);
                break;
            case MediaTypeEnum.HTML:
                widgetPreview = new qt.widgets.HtmlWidgetPreview(containerId, widget, isCreate);
                break;
            case MediaTypeEnum.SCREENSHOT:
                widgetPreview = new qt.widgets.HdmiWidgetPreview(containerId, widget, isCreate);
                break;
            case MediaTypeEnum.SOURCE:
                widgetPreview = new qt.widgets.StreamMediaWidgetPreview(containerId, widget, isCreate);
                break;
            case MediaTypeEnum.WIDGET_RSS:
                widgetPreview = new qt.widgets.RssWidgetPreview(containerId, widget, isCreate);
                break;
            case MediaTypeEnum.WIDGET_COUNTDOWN:
                widgetPreview = new qt.widgets.CountdownWidgetPreview(containerId, widget, isCreate);
                break;
            case MediaTypeEnum.TABLE:
                widgetPreview = new qt.widgets.TableWidgetPreview(containerId, widget, isCreate);
                break;
            case MediaTypeEnum.DATABASE:
                widgetPreview = new qt.widgets.DataBaseWidgetPreview(containerId, widget, isCreate);
                break;
            case MediaTypeEnum.CLOCK:
                widgetPreview = new qt.widgets.AnalogClockWidgetPreview(containerId, widget, isCreate);
                break;
            case MediaTypeEnum.DIGITAL_CLOCK:
                widgetPreview = new qt.widgets.DigitalClockWidgetPreview(containerId, widget, isCreate);
                break;
            case MediaTypeEnum.TIMERMEDIA:
                widgetPreview = new qt.widgets.TimerMediaWidgetPreview(containerId, widget, isCreate);
                break;
        }

        if (widgetPreview is not null)
        {
            qt.PreviewManager.Instance.AddWidgetPreview(widget.Uuid.ToString(), widgetPreview);
            if (isSelect) widgetPreview.SetWidgetSelect(true);
        }
    }

    /// <summary>
    /// Tab 0 shows the layout header, tab 1 shows the medium header, and any other tab hides both.
    /// The tab's widget list is then refreshed when its content is a TabWidgetListControl with that
    /// view model.
    /// </summary>
    private void MediumTabControlChanged(object parameter)
    {
        if (SelectedTabIndex == 0)
        {
            MediumHeaderVisibility = false;
            LayoutHeaderVisibility = true;
        }
        else if (SelectedTabIndex == 1)
        {
            MediumHeaderVisibility = true;
            LayoutHeaderVisibility = false;
        }
        else
        {
            MediumHeaderVisibility = false;
            LayoutHeaderVisibility = false;
        }

        if (parameter is TabControl tabControl)
        {
            if (tabControl.SelectedContent is TabWidgetListControl mediumFilesControl)
            {
                if (mediumFilesControl.DataContext is AbsTabWidgetListControlViewModel fileContrlViewModel)
                {
                    fileContrlViewModel.OnRefreshList();
                }
            }
        }
    }

    /// <summary>
    /// Only device items that are neither disconnected nor deactivated change the editor. A device
    /// counts as changing when its Sn differs, which includes the first pick, when there was no
    /// device before.
    /// </summary>
    protected override void OnTreeItemSelectChanged(TreeItemModel model)
    {
        if (model is not TreeDeviceItemModel deviceItem)
        {
            return;
        }

        if (model.Status == DeviceStatus.NetDisConnect || model.Status == DeviceStatus.DeActivate)
        {
            return;
        }

        // 保留旧设备比例供 CheckIsSuperWideProgram 比较（在 _deviceModel 被覆盖之前检查）
        var isDeviceChanging = _deviceModel?.Sn != deviceItem.DeviceModel.Sn;
        if (isDeviceChanging)
        {
            // 记录设备切换时的分辨率状态
            var logLevel = LogModuleType.ProgramEdit;
            NLogHelper.LogDebug(logLevel, $"分辨率闪烁: 设备切换开始，从设备 {(_deviceModel != null ? $"{_deviceModel.Sn}({_deviceModel.Width}x{_deviceModel.Height})" : "null")} 切换到 {deviceItem.DeviceModel.Sn}({deviceItem.DeviceModel.Width}x{deviceItem.DeviceModel.Height})");
            CheckIsSuperWideProgram(deviceItem.DeviceModel);
        }

        // 抑制设备关联节目保存，防止设备尚未龙上就写入坏数据
        if (isDeviceChanging)
        {
            // The suppression is lifted in finally, so it ends even if applying the device throws.
            _suppressDeviceRelatedProgramOnSave = true;
        }

        try
        {
            _deviceModel = deviceItem.DeviceModel;
            if (deviceItem.DeviceModel.GetIsSupportProtocolDebugging())
            {
                // Protocol-debugging devices switch the editor into JT mode and close any open AI
                // agent window.
                IsJT = true;
                IsJtProgram = true;
                if(this.aiAgentWindow != null)
                {
                    this.aiAgentWindow.Close();
                }
            }
            else
            {
                IsJT = false;
                IsJtProgram = false;
            }
            if (deviceItem.DeviceModel.IsHDMIInSupport())
            {
                IsHDMIInSupport = true;
            }
            else
            {
                IsHDMIInSupport = false;
            }

            // 环境设备独特能力（节目库推荐节目投放按钮）
            IsEnvironmentMediaSupport = deviceItem.DeviceModel.IsEnvironmentMediaSupport();
            // 页面秒分单位（节目编辑页及」sideheader绑定
            IsSupportPageDuration = _deviceModel?.SFConfig?.ConfigInfo?.PlayManager?.IsSupportPageDuration ?? false;
            // The open property panel receives the new device so that its options match the
            // device.
            if (CurrentControl is not null && CurrentControl.DataContext is WidgetPropertyBaseViewModel vm)
            {
                vm.OnSetDeviceModel(DeviceModel);
            }

            // 重新检查实时数据拉取标志，根据组件类型开启或关闭
            ProgramRealTimeCheck();

            SelectDefaultBottomTab();

            RaisePropertyChanged(nameof(ClearIsEnabled));

            // Raised only on a real device change, after the JT, HDMI and page-duration flags are
            // set.
            if (isDeviceChanging) DeviceChangedForAiWatermarkPreview?.Invoke();
        }
        finally
        {
            if (isDeviceChanging)
            {
                _suppressDeviceRelatedProgramOnSave = false;
            }
        }
    }

    /// <summary>
    /// The setter hands the same collection to the drag and drop handlers and raises the change
    /// even when the value is the same.
    /// </summary>
    public System.Collections.ObjectModel.ObservableCollection<WidgetMediaStore> FileItems
    {
        get => _fileItems;
        set
        {
            _fileItems = value;
            MediumDropHandler.AllFileItems = _fileItems;
            MediumDragHandler.AllFileItems = _fileItems;
            RaisePropertyChanged(nameof(FileItems));
        }
    }

    /// <summary>
    ///     底部布局栏切换
    /// </summary>
    public int SelectedTabIndex
    {
        get => _selectedTabIndex;
        set
        {
            if (_selectedTabIndex != value)
            {
                _selectedTabIndex = value;
                RaisePropertyChanged(nameof(SelectedTabIndex));
            }
        }
    }

    /// <summary>
    ///  右侧属性设置标签
    /// </summary>
    public int SelectedPropertySettingIndex
    {
        get => _selectedPropertySettingIndex;
        set
        {
            if (_selectedPropertySettingIndex != value)
            {
                var lastIndex = _selectedPropertySettingIndex;
                _selectedPropertySettingIndex = value;
                RaisePropertyChanged(nameof(SelectedPropertySettingIndex));
                if (!string.IsNullOrWhiteSpace(PlayListModel?.Name))
                {
                    if (value == 0 && lastIndex != 0)
                    {
                        TrackMediaEdit(MediaTypeManagerOperationType.OpenProperty_Page, "", "");
                    }
                    else if (value == 1 && lastIndex != 1)
                    {
                        TrackMediaEdit(MediaTypeManagerOperationType.OpenProperty_Widget, "", "");
                    }
                }
            }
        }
    }

    /// <summary>
    /// Each command is created on first read and then reused.
    /// </summary>
    public ICommand TabSelectionChangedCommand
    {
        get
        {
            if (tabSelectionChangedCommand is null)
                tabSelectionChangedCommand = new DelegateCommand<object>(MediumTabControlChanged);
            return tabSelectionChangedCommand;
        }
    }

    public ICommand PublishCommand
    {
        get
        {
            if (publishCommand is null) publishCommand = new DelegateCommand<object>(OnPublishCommand);
            return publishCommand;
        }
    }

    public ICommand BatchPublishCommand
    {
        get
        {
            if (batchPublishCommand is null) batchPublishCommand = new DelegateCommand<object>(OnBatchPublishCommand);
            return batchPublishCommand;
        }
    }

    /// <summary>
    /// The thumbnail is named after the scene Uuid and filed under the program Uuid. Only after a
    /// fixed 160 ms pause does the await complete, so publish callers continue after the action has
    /// had that time.
    /// </summary>
    public async Task OnScreenShot()
    {
        if (SelectedSceneListItem is not null && ScenePageScreenShotAction is not null && PlayListModel is not null)
        {
            string path = CommonFolderHelper.GetThumbnailPath($"{SelectedSceneListItem.Uuid}.jpg", PlayListModel.Uuid);
            ScenePageScreenShotAction.Invoke(path);
            await Task.Delay(160);
            NLogHelper.LogInfo(LogModuleType.ProgramEdit, "ScenePageScreenShotAction task await:" + path);
        }
    }

    private void OnPublishCommand(object obj)
    {
        // The publish buttons stay enabled, so that hovering them opens the publish check; while the check fails
        // (or this program's publish runs) the publish is refused here.
        if (!IsPublishButtonEnabled) return;
        // An offline or logged-out device gets the login prompt instead of a publish.
        if (_deviceModel.Status == DeviceStatus.Offline || DeviceModel.Status == DeviceStatus.UnLogin)
        {
            LoginAction?.Invoke();
            return;
        }

        if (PlayListModel is null)
        {
            NLogHelper.LogInfo(LogModuleType.BackGround, "PlayListModel is null");
            return;
        }

        OnPublishCommand(PlayListModel);
    }

    /// <summary>
    /// Because this is async void, every failure is caught and only logged. The order is: editor
    /// persisted, related programs updated, database model read, screenshot taken, publish started.
    /// The database copy is published when one exists, with the passed data as the fallback.
    /// </summary>
    private async void OnPublishCommand(PlayListData playListData)
    {
        try
        {
            if (SelectedTreeItemModel is null) return;
            if (SelectedTreeItemModel?.DeviceModel is not { } deviceModel) return;

            // HTML 编辑器页级门禁：发布并行其它段落（关联节目 / 截图 / Publish / AI 收口）之前先做编辑器持久化
            // 判定发现未 defer 修改时会向用户取消；handler 卡死由带限时的 ensure 调用兜底保护
            var persisted = await EnsureHtmlEditorPersistedAsync(HtmlEditorPersistReason.Publish, CancellationToken.None).ConfigureAwait(true);
            if (!persisted) return;

            // 在发送数据之前先更新关联节目（此时数据中会带上 Uuid=PlayListModel.Uuid）
            ClearRelatedProgramsAction?.Invoke();
            // The related-program lists in the UI are cleared and this program is put on top
            // before the service stores the relation.
            TopSelectedRelatedProgramAction?.Invoke(playListData.Uuid);

            NLogHelper.LogDebug(LogModuleType.ProgramEdit, "发布节目，更新关联关系Sn" + deviceModel.Sn + ", Uuid=" + playListData.Uuid);
            NormalSingleton<PlayListService>.Instance.UpdateDeviceRelatedProgram(deviceModel.Sn, playListData.Uuid);


            // 之后再拿数据库的model，这样也不会因为先存数据却又更新关联节目导致eventHandle重复触发，造成隔壁界面关联节目显示重复。
            var dbModel = NormalSingleton<PlayListService>.Instance.GetPlayListDataByUuid(playListData.Uuid);

            //如果是局部更新，则交换对应的数据（目前否则会和资源管理里面固定节目端Uuid不一样）
            if (playListData is JtPlayListData htmlPlayListData)
            {
                // The program id flows from the database copy into the editor data, and the
                // partial-update settings flow the other way, so the copy that gets published
                // carries the editor's choice.
                if (dbModel is JtPlayListData dbHtmlListData)
                {
                    htmlPlayListData.JTProgramId = dbHtmlListData.JTProgramId;
                    dbHtmlListData.IsPartialUpdate = htmlPlayListData.IsPartialUpdate;
                    dbHtmlListData.PartialUpdateID = htmlPlayListData.PartialUpdateID;
                }
            }

            await OnScreenShot().ConfigureAwait(true);
            // Each publish gets a new id.
            var scid = Guid.NewGuid().ToString();

            Brireria.Core.Program.Publish.Publish.StartPublish(deviceModel, dbModel ?? playListData, scid);
            this.AiResize.OnPublished();
            AiBeautifyMarkHelper.TryMarkAllAfterSaveOrPublish(playListData.Uuid);
            RefreshAiCapsuleMode();

            TrackPublishMediaType(dbModel ?? playListData);

            NLogHelper.LogInfo(LogModuleType.BackGround,
                $"------------------------------------------{dbModel?.SceneItems[0].Page.Name} = {playListData?.SceneItems[0].Page.Name} ");

            // The publish buttons are turned off once the publish has been started.
            IsExsitPublishError = false;
            IsPublishButtonEnabled = false;
            IsBatchPublishButtonEnabled = false;
        }
        catch (Exception ex)
        {
            NLogHelper.LogError(LogModuleType.BackGround, "HTML 编辑器单设备发布门禁异常", ex);
        }
    }

    /// <summary>
    /// Follows the same gate, related-program update and screenshot as a single publish, then opens
    /// the batch window modally over the main window. The buttons are turned off only when the
    /// dialog returns true.
    /// </summary>
    private async void OnBatchPublishCommand(object obj)
    {
        try
        {
            if (!IsBatchPublishButtonEnabled) return;
            if (SelectedTreeItemModel is null) return;
            if (SelectedTreeItemModel?.DeviceModel is not { } deviceModel) return;
            if (PlayListModel is null) return;

            // HTML 编辑器页级门禁：批量发布走专属窗口，在打开窗口前先做编辑器持久化
            var persisted = await EnsureHtmlEditorPersistedAsync(HtmlEditorPersistReason.Publish, CancellationToken.None).ConfigureAwait(true);
            if (!persisted) return;

            // 在批量发布之前先更新关联节目（数据中会带上 Uuid=PlayListModel.Uuid）
            ClearRelatedProgramsAction?.Invoke();
            TopSelectedRelatedProgramAction?.Invoke(PlayListModel.Uuid);

            await OnScreenShot().ConfigureAwait(true);
            Window batchPublishWindow = new BatchPublishWindow(deviceModel, PlayListModel);
            batchPublishWindow.Owner = Application.Current.MainWindow; // 设置主窗口，这样第二个窗口实例化之后，关闭主窗口就会将第二个窗口也关闭
            // Closed is hooked before ShowDialog, so PopupPublishAction runs on every close,
            // whatever the dialog result.
            batchPublishWindow.Closed += batchPublishWindow_Close;
            var dialogResult = batchPublishWindow.ShowDialog();

            if (dialogResult.HasValue && dialogResult.Value)
            {
                this.AiResize.OnPublished();
                AiBeautifyMarkHelper.TryMarkAllAfterSaveOrPublish(PlayListModel.Uuid);
                RefreshAiCapsuleMode();
                IsExsitPublishError = false;
                IsPublishButtonEnabled = false;
                IsBatchPublishButtonEnabled = false;
            }
        }
        catch (Exception ex)
        {
            NLogHelper.LogError(LogModuleType.BackGround, "HTML 编辑器批量发布门禁异常", ex);
        }
    }

    private void batchPublishWindow_Close(object? sender, EventArgs e)
    {
        if (PopupPublishAction != null)
        {
            PopupPublishAction.Invoke();
        }
    }

    /// <summary>
    /// 判断文件路径是否在当前电脑所在的磁盘
    /// </summary>
    public static bool IsPathOnCurrentDevice(string path)
    {
        if (!Path.IsPathFullyQualified(path)) return true;

        string? driveLetter = Path.GetPathRoot(path);

        DriveInfo[] allDrives = DriveInfo.GetDrives();

        HashSet<string> computerDrives = new HashSet<string>();
        foreach (DriveInfo drive in allDrives)
        {
            if (drive.DriveType == DriveType.Fixed) computerDrives.Add(drive.Name);
        }

        return computerDrives.Contains(driveLetter);
    }

    public System.Windows.Input.ICommand DeleteWidgetCommand
    {
        get;
        set;
    }

    public System.Windows.Input.ICommand DivideWidgetCommand
    {
        get;
        set;
    }
}
