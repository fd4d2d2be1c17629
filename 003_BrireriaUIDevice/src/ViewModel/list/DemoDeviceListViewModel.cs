/*
 * Drives the device list in demo mode. It builds right-click menus, opens the virtual-device
 * dialog for adding and editing, and confirms batch deletion. The single-device menu offers edit,
 * log download and delete. The batch menu offers delete only, and both menus reuse the same delete
 * command. LoadForWorkModelSwitch clears the selection, reinitialises the list service, and
 * selects the first online device if nothing is selected once results arrive. Group names are
 * generated as virtual groups, under "Root" for top-level groups and under the parent's Id for
 * subgroups.
 */
using System.Collections.Generic;
using Microsoft.Practices.Composite.Presentation.Commands;
using brireria.Core.Device.Model.Device;
using Brireria.Base.FrameRouter;
using Brireria.Base.Log;
using Brireria.Base.Utils.Helper;
using Brireria.Bll.Device;
using Brireria.Bll.Model.Device;
using Brireria.UI.Common.Component;
using Brireria.UI.Common.Component.Menus;
using Brireria.UI.Common.Enum;
using Brireria.UI.Common.View;
using Brireria.UI.Device.View.Demo;
using Brireria.UI.Device.ViewModel.List;

namespace Brireria.UI.Device.ViewModel.list;

public class DemoDeviceListViewModel : AbsDeviceListViewModel
{
    public DelegateCommand<TreeDeviceItemModel> DeviceEditCommand { get; }
    public DelegateCommand<object> DemoBatchDeleteOfflineCommand { get; }
    public DelegateCommand<TreeDeviceItemModel> DeviceLogDownLoadCommand { get; }

    public DemoDeviceListViewModel()
    {
        DeviceEditCommand = new DelegateCommand<TreeDeviceItemModel>(OnEditDeviceAction);
        // Both commands are always executable. The delete handler ignores its parameter and works
        // on the current selection.
        DemoBatchDeleteOfflineCommand = new DelegateCommand<object>(OnDemoBatchDeleteOffline, args => true);
        DeviceLogDownLoadCommand = new DelegateCommand<TreeDeviceItemModel>(OnDeviceLogDownLoadAction, (args) => true);
    }

    public override void LoadForWorkModelSwitch()
    {
        // The selection is cleared before reloading, so no stale device stays selected across the
        // work-mode switch.
        OnItemSelected(null);
        this.SelectedTreeItemModel = null;
        IsSetDefaultSelectDevice = false;
        IsSearching = true;

        // The callback runs with the search results. It fills the tree first and then falls back
        // to the first online device.
        _deviceListService.Init(true, (res) =>
        {
            SearchDevicesHandle(res);
            // The selection was nulled above, so this fallback runs unless SearchDevicesHandle
            // picked a device itself.
            if (this.SelectedTreeItemModel == null) FirstSelectOnlineDevice();
        });
    }

    protected override void OnAddGroup()
    {
        // 生成新的分组名称
        var name = DeviceListService.GetMaxName(GroupType.Virtual, "Root");
        NLogHelper.LogInfo("添加分组，名称：" + name);
        AddGroup(TreeViewItems, name, GroupType.Virtual);
    }

    protected override void OnAddSubGroup(TreeGroupItemModel group)
    {
        // 生成新的分组名称
        var name = DeviceListService.GetMaxName(GroupType.Virtual, group.Id);
        NLogHelper.LogInfo("添加子分组，名称：" + name);
        AddGroup(group, name, GroupType.Virtual);
    }

    protected override bool OnCheckGroupNameExists(TreeItemModel deviceGroup)
    {
        return DeviceListService.CheckGroupNameExists(deviceGroup);
    }

    protected override void CreateDeviceContextMenu(TreeDeviceItemModel itemModel)
    {
        // Each call builds a new menu and replaces DeviceContextItems, so the menu always reflects
        // the item it was created for.
        var contextMenu = new System.Windows.Controls.ContextMenu
        {
            Style = ResourceDictionaryManager.GetResourceObj<System.Windows.Style>("DefaultContextMenu", null)
        };

        var editMenuItem = CreateTopMenuItem(ResourceDictionaryManager.GetResource("Control_EditOne"), DeviceEditCommand, itemModel, "RightItemEditDrawingImage",
            "TextColor1");
        contextMenu.Items.Add(editMenuItem);

        var logDownloadItem = CreateTopMenuItem(
            ResourceDictionaryManager.GetResource("Debugging_showdebuglog"),
            DeviceLogDownLoadCommand,
            itemModel,
            "RightItemDownLoadDrawingImage",
            "TextColor1");
        contextMenu.Items.Add(logDownloadItem);

        // Passes the item as the parameter, but OnDemoBatchDeleteOffline deletes whatever is
        // selected, not this specific item.
        var batchDeleteItem = CreateTopMenuItem(ResourceDictionaryManager.GetResource("Device_RightItemDelete"), DemoBatchDeleteOfflineCommand, itemModel, "RightItemDeleteDrawingImage",
            "ErrorTextColor");
        contextMenu.Items.Add(batchDeleteItem);
        DeviceContextItems = contextMenu;
    }

    private void OnEditDeviceAction(TreeDeviceItemModel obj)
    {
        var device = obj?.DeviceModel;
        // A null device when obj or its model is missing, handled the same way as the add path.
        // Confirming refreshes the tree through UpdateTreeViewItemsToView.
        new AddVirtualDeviceWindow(device)
        {
            OnConfirmAction = UpdateTreeViewItemsToView,
            Owner = System.Windows.Application.Current.MainWindow,
            WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner
        }.ShowDialog();
    }

    private void OnDeviceLogDownLoadAction(TreeDeviceItemModel itemModel)
    {
        NLogHelper.LogDebug("演示模式右键启动日志下载,设备:" + itemModel?.DeviceModel?.AliasName);
        // No navigation happens when the main router is null. The flag asks the log page to open
        // on its log-file tab.
        RouterManager.Instance.MainBasePageRouter?.NavigateTo(MainBasePageRouterName.LogPage, new Dictionary<string, object>
        {
            { "ResetToLogFileTab", true }
        });
    }

    protected override void OnAddDeviceAction()
    {
        new AddVirtualDeviceWindow(null)
        {
            OnConfirmAction = UpdateTreeViewItemsToView,
            Owner = System.Windows.Application.Current.MainWindow,
            WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner
        }.ShowDialog();
    }

    protected override void CreateBatchContextMenu()
    {
        var contextMenu = new System.Windows.Controls.ContextMenu
        {
            Style = ResourceDictionaryManager.GetResourceObj<System.Windows.Style>("DefaultContextMenu", null),
            BorderBrush = ResourceDictionaryManager.GetResourceObj<System.Windows.Media.Brush>("DefaultBorderBrush", null)
        };
        var deleteItem = CreateTopMenuItem(
            ResourceDictionaryManager.GetResource("Device_RightItemDelete") ?? "删除",
            DemoBatchDeleteOfflineCommand,
            null,
            "RightItemDeleteDrawingImage",
            "TextColor1");
        contextMenu.Items.Add(deleteItem);
        DeviceContextItems = contextMenu;
    }

    private void OnDemoBatchDeleteOffline(object obj)
    {
        // The selection is captured before the dialog opens, and the confirm callback deletes this
        // captured list rather than a re-read selection.
        var selectedDevices = GetSelectedDevicesSnapshot();
        if (selectedDevices.Count == 0)
        {
            NLogHelper.LogDebug("批量删除离线设备：没有选中的设备");
            return;
        }
        var dialogWindow = new DialogWindow(true);
        var dataContext = (DialogBoxViewModel)dialogWindow.DataContext;
        dataContext.SetDialogType(DialogType.Confirm, "");
        dataContext.Content = ResourceDictionaryManager.GetResource("Device_RightItemDeleteTipTitle");
        dataContext.ContentTip = "";
        dataContext.TipsVisibility = System.Windows.Visibility.Collapsed;
        dataContext.RightButtomText = ResourceDictionaryManager.GetResource("Device_RightItemDeleteButton");
        dataContext.IsShowMuti = false;

        // Runs only when the user confirms. Cancelling deletes nothing.
        dataContext.ConfirmCallback = () =>
        {
            NLogHelper.LogInfo($"Demo批量删除所选设备：选中 {selectedDevices.Count} 个设备");
            OnBatchDeleteOfflineImpl(selectedDevices);
        };
        // Show is non-modal, so this method returns before the user answers, and deletion happens
        // later inside ConfirmCallback.
        dialogWindow.Show();
    }
}
