/*
 * Implements the code-behind for a device tree view, passing keyboard, mouse and text events to
 * whatever AbsDeviceListViewModel is set as the DataContext. Clicks are first resolved to the
 * nearest TreeViewItem by walking up the visual tree, then passed to the view model with the Ctrl
 * and Shift state. Group rows can expand and collapse in two ways: a single click on an arrow
 * element tagged GroupExpanderArrow, or a double click elsewhere on the row. Group renaming is
 * checked on Enter and on focus loss against the same character pattern and a duplicate-name
 * check. A rejected name rolls back to the name stored in the TextBox Tag when the editor loaded.
 */
namespace Brireria.UI.Device.View
{
    using System;
    using System.Text.RegularExpressions;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Windows.Media;
    using System.Windows.Threading;

    using Brireria.Base.Log;
    using Brireria.Base.TrackingPoint;
    using Brireria.Base.TrackingPoint.Helper;
    using Brireria.Base.TrackingPoint.Models.Enums;
    using Brireria.Base.Utils.Helper;
    using Brireria.Bll.Device;
    using Brireria.Bll.Model.Device;
    using brireria.Core.Device;

    using Common.Component.Lifecycle;
    using Common.Component.Textboxs;
    using Common.Enum;
    using Common.View;

    using ViewModel;
    using ViewModel.List;
    using ViewModel.list;

    /// <summary>
    /// DeviceList.xaml 的交互逻辑
    /// </summary>
    public partial class DeviceList : LifecycleUserControl
    {
        /// <summary>
        /// 行内展开箭头 <see cref="System.Windows.FrameworkElement.Tag"/>，用于与「双击展开/收起」区分。
        /// </summary>
        private const string GroupExpanderArrowTag = "GroupExpanderArrow";

        /// <summary>
        /// DeviceList
        /// </summary>
        public DeviceList()
        {
            // The key handler is attached in code rather than XAML, and as a preview (tunnelling)
            // handler it sees Ctrl+A before any child control does.
            this.InitializeComponent();
            this.PreviewKeyDown += this.DeviceList_PreviewKeyDown;
        }

        private void DeviceList_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Modifiers must equal exactly Control, so Ctrl+Shift+A or Ctrl+Alt+A does not select
            // all devices.
            if (e.Key == System.Windows.Input.Key.A &&
                System.Windows.Input.Keyboard.Modifiers == System.Windows.Input.ModifierKeys.Control)
            {
                // The key is marked handled only when a list view model is bound, so without one
                // Ctrl+A still reaches child controls such as the search box.
                if (this.DataContext is Brireria.UI.Device.ViewModel.List.AbsDeviceListViewModel viewModel)
                {
                    viewModel.SelectAllDevicesCommand.Execute(null);
                    e.Handled = true;
                    NLogHelper.LogDebug("Ctrl+A 全选设备");
                }
            }
        }

        /// <summary>
        /// 容器尺寸变更
        /// </summary>
        /// <param name="sizeInfo">大小</param>
        protected override void OnRenderSizeChanged(System.Windows.SizeChangedInfo sizeInfo)
        {
            base.OnRenderSizeChanged(sizeInfo);

            // The tree takes whatever height is left after a fixed 94 pixels for the rest of the
            // layout, clamped at zero: an ActualHeight of 600 gives 506, and 80 gives 0 instead of
            // a negative height.
            this.deviceTree.Height = Math.Max(0, this.ActualHeight - 94);
            NLogHelper.LogDebug("分组树重绘控件高度:" + this.ActualHeight);
        }

        /// <summary>
        /// 搜索设备
        /// </summary>
        /// <param name="sender"><see cref="object"/></param>
        /// <param name="e"><see cref="TextChangedEventArgs"/></param>
        private void SearchTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // 查找当前对象
            TextBox? tb = sender as TextBox;
            if (tb != null)
            {
                // 查找当前数据上下文
                AbsDeviceListViewModel? viewModel = this.DataContext as AbsDeviceListViewModel;
                if (viewModel != null)
                {
                    // The raw text, untrimmed and possibly empty, goes to SearchDevices on every
                    // keystroke, so clearing the box passes an empty string.
                    string searchText = tb.Text;
                    viewModel.SearchDevices(searchText);
                }
            }
        }

        private void DeviceTree_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            NLogHelper.LogDebug("点击分组树");

            // 查找当前数据上下文
            if (this.DataContext is AbsDeviceListViewModel viewModel)
            {
                // A click on the inline arrow is already handled by
                // ExpanderImage_MouseLeftButtonDown on button-down, so the button-up is swallowed
                // here and the click does not also change the selection.
                if (IsGroupExpanderArrowClick(e.OriginalSource as DependencyObject))
                {
                    e.Handled = true;
                    return;
                }

                TreeViewItem? item = this.GetClickedTreeViewItem(e.OriginalSource as DependencyObject);
                // HasFlag checks each modifier on its own, so with both Ctrl and Shift held both
                // flags are true, and the view model decides which one wins.
                bool isCtrlPressed = System.Windows.Input.Keyboard.Modifiers.HasFlag(
                    System.Windows.Input.ModifierKeys.Control);
                bool isShiftPressed = System.Windows.Input.Keyboard.Modifiers.HasFlag(
                    System.Windows.Input.ModifierKeys.Shift);
                if (item != null && item.DataContext != null)
                {
                    NLogHelper.LogDebug($"点击分组树,有效区域, Ctrl={isCtrlPressed}, Shift={isShiftPressed}");
                    // The row's DataContext is cast with as, so a row whose data is not a
                    // TreeItemModel reaches HandleClickWithModifiers as null.
                    viewModel.HandleClickWithModifiers(item.DataContext as TreeItemModel, isCtrlPressed,
                        isShiftPressed);
                }
                else
                {
                    NLogHelper.LogDebug($"点击分组树,空白区域");
                }
            }
            else
            {
                NLogHelper.LogDebug("分组设备未绑定数据上下文，不触发事件");
            }
        }

        private void DeviceTree_OnMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            TreeViewItem? item = this.GetClickedTreeViewItem(e.OriginalSource as DependencyObject);
            // A right click that hits no tree row is marked handled and goes no further, so no
            // context menu is raised for empty space.
            if (item == null)
            {
                e.Handled = true;
                return;
            }

            // 查找当前数据上下文
            if (this.DataContext is AbsDeviceListViewModel viewModel)
            {
                // The row under the pointer becomes the WPF-selected item before the view model is
                // told, so the visual selection matches the item that is right-clicked.
                item.IsSelected = true;
                e.Handled = true;
                if (item.DataContext != null)
                {
                    NLogHelper.LogDebug($"点击分组树,有效区域");
                    if (item.DataContext is TreeDeviceItemModel deviceItem)
                    {
                        // A device that is neither selected nor part of a multi-selection is first
                        // selected with a plain left click (false), so the right-click acts on it
                        // alone; a device that is already selected keeps the current
                        // multi-selection.
                        if (!deviceItem.IsItemSelected && !deviceItem.IsMultiSelected)
                        {
                            viewModel.LeftClick(item.DataContext, false);
                        }
                    }

                    // RightClick runs for group rows and device rows alike; only device rows get
                    // the selection step above.
                    viewModel.RightClick(item.DataContext);
                }
                else
                {
                    NLogHelper.LogDebug($"点击分组树,空白区域");
                }
            }
        }

        /// <summary>
        /// Returns the nearest TreeViewItem at or above the clicked element, so a click inside a
        /// nested child row gives the child and not its parent group; returns null when the walk
        /// reaches the root without finding one, as on blank tree space.
        /// </summary>
        private TreeViewItem? GetClickedTreeViewItem(DependencyObject? obj)
        {
            while (obj != null)
            {
                if (obj is TreeViewItem item)
                {
                    return item;
                }

                obj = VisualTreeHelper.GetParent(obj);
            }

            return null;
        }

        /// <summary>
        /// 展开/收起分组
        /// </summary>
        /// <param name="sender"><see cref="object"/></param>
        /// <param name="e"><see cref="MouseButtonEventArgs"/></param>
        private void ExpanderImage_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // 查找当前对象
            Image? img = sender as Image;
            if (img != null)
            {
                // Only group rows toggle; if the image's DataContext is not a TreeGroupItemModel
                // the event is left unhandled and keeps bubbling.
                TreeGroupItemModel? model = img.DataContext as TreeGroupItemModel;
                if (model != null)
                {
                    ToggleGroupExpand(model);
                    e.Handled = true;
                }
            }
        }

        /// <summary>
        /// Walks up the visual tree from the hit element and returns true when any ancestor is a
        /// FrameworkElement whose Tag is the string GroupExpanderArrow, so a click on a child drawn
        /// inside the arrow still counts as an arrow click.
        /// </summary>
        private static bool IsGroupExpanderArrowClick(DependencyObject? source)
        {
            while (source != null)
            {
                if (source is FrameworkElement fe &&
                    fe.Tag is string tag
                    && tag == GroupExpanderArrowTag)
                {
                    return true;
                }

                source = VisualTreeHelper.GetParent(source);
            }

            return false;
        }

        private static void ToggleGroupExpand(TreeGroupItemModel model)
        {
            // Flipping Expand on the model is all this does; showing or hiding the children
            // depends on the view binding to that property.
            model.Expand = !model.Expand;
        }

        private void Image_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // 屏幕跟踪 - 分组操作 - 添加主机
            TrackingPointManager.Instance.TryTrackScreenGroup(
                ScreenGroupOperationType.AddHost, () =>
                    TrackingPointBuilder.BuildScreenGroupProperties(ScreenGroupOperationType.AddHost));

            // 演示模式的设备列表添加的是虚拟设备
            if (this.DataContext is DemoDeviceListViewModel demoList)
            {
                // In demo mode the add action is fully handled by the view model and no IP search
                // dialog is opened.
                demoList.AddDeviceAction();
                return;
            }

            // The dialog builds its own view model; the callbacks are wired only when this list's
            // context is a DeviceListViewModel, so with any other list type the dialog opens with
            // neither callback set by this code.
            SearchDeviceByIp window = new SearchDeviceByIp();
            if (window.DataContext
                is SearchDeviceByIpViewModel addSearchDeviceIpViewModel)
            {
                if (this.DataContext is DeviceListViewModel deviceList)
                {
                    // Closing the dialog restarts device search on the list, while confirming
                    // passes the entered IPs to the DeviceManager singleton.
                    addSearchDeviceIpViewModel.CloseAction = deviceList.StartSearch;
                    addSearchDeviceIpViewModel.ConfirmAction =
                        DeviceManager.Instance.AddSearchIps;
                }
            }

            NLogHelper.LogDebug(
                LogModuleType.UI,
                $"[UI DIALOG] ShowDialog start: SearchDeviceByIp entry=DeviceList.Image_MouseDown");
            // ShowDialog is modal and blocks this handler until the window closes, so the second
            // log entry marks the dialog's close.
            _ = window.ShowDialog();
            NLogHelper.LogDebug(
                LogModuleType.UI,
                $"[UI DIALOG] ShowDialog end: SearchDeviceByIp entry=DeviceList.Image_MouseDown");
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// 添加分组
        /// </summary>
        /// <param name="sender"><see cref="object"/></param>
        /// <param name="e"><see cref="RoutedEventArgs"/></param>
        private void AddGroupButton_Click(object sender, RoutedEventArgs e)
        {
            if (this.DataContext is AbsDeviceListViewModel viewModel)
            {
                viewModel.AddGroup();
            }
        }

        /// <summary>
        /// 搜索不到设备后跳转到输入ip搜索
        /// </summary>
        /// <param name="sender"><see cref="object"/></param>
        /// <param name="routedEventArgs"><see cref="RoutedEventArgs"/></param>
        private void Hyperlink_SearchingNoDevice(object sender, RoutedEventArgs routedEventArgs)
        {
            // Image_MouseDown never reads its sender or event arguments, so passing nulls just
            // reuses the same add-device flow from the hyperlink.
            this.Image_MouseDown(null, null);
        }

        private void EditName_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Enter)
            {
                // 查找当前数据上下文
                if (this.DataContext is AbsDeviceListViewModel viewModel)
                {
                    TextBox? tb = sender as TextBox;
                    if (tb != null)
                    {
                        // Trimming happens before every check, so a name of only spaces is treated
                        // as empty.
                        string newName = tb.Text.Trim();

                        if (string.IsNullOrEmpty(newName))
                        {
                            // 新名称为空,忽略,不允许改为空
                            ResultBox.Instance.ShowResult(
                                ResourceDictionaryManager.GetResource("Common_RenameEmpty"),
                                ResultType.Warn);
                            return;
                        }

                        TreeGroupItemModel? model = tb.DataContext as TreeGroupItemModel;
                        if (model != null)
                        {
                            string oldName = model.Name;
                            NLogHelper.LogDebug($"分组名称修改;旧值:{oldName}；新值:{newName};");

                            // The pattern allows 1 to 64 characters made of letters, digits,
                            // combining marks, space and ~!@#$^&-_+=. only; for example "Lab 2"
                            // passes while "A/B" fails on the slash.
                            if (!
                                RegexHelper.IsTryMatch(newName, @"^[\p{L}\p{N}\p{M} ~!@#\$^&\-_+=.]{1,64}$",
                                    RegexOptions.None))
                            {
                                tb.Text = model.Name = oldName;
                                ResultBox.Instance.ShowResult(
                                    ResourceDictionaryManager.GetResource("Common_RenameFailed"),
                                    ResultType.Warn);
                                NLogHelper.LogDebug("分组名称长度不符,旧值为：" + oldName);

                                return;
                            }

                            NLogHelper.LogDebug("分组名称修改，新值为：" + newName);

                            // The new name is written to the model before the duplicate check
                            // because CheckGroupNameExists takes the model itself; on a clash the
                            // same line below restores the old name on both the model and the
                            // TextBox.
                            model.Name = newName;

                            if (DeviceListService.CheckGroupNameExists(tb.DataContext as TreeItemModel))
                            {
                                NLogHelper.LogDebug("分组名称已存在,旧值为：" + oldName);

                                tb.Text = model.Name = oldName;
                                ResultBox.Instance.ShowResult(
                                    ResourceDictionaryManager.GetResource("GroupNameExit"),
                                    ResultType.Warn);
                                return;
                            }

                            // 成功则退回
                            NLogHelper.LogDebug("分组名称修改成功，新值为：" + newName);

                            if (model.IsEditing)
                            {
                                model.IsEditing = false;
                            }
                            
                            // Persisting happens only after both the pattern and duplicate checks
                            // pass, so a rejected name never reaches DeviceListService.
                            DeviceListService.Instance.UpdateDeviceGroupModel(model);

                            // 屏幕跟踪 - 分组操作 - 重命名
                            var renameOp = model.Level > 1
                                ? ScreenGroupOperationType.RenameSubGroup
                                : ScreenGroupOperationType.RenameGroup;
                            // Level greater than 1 is logged as a subgroup rename; top-level
                            // groups use the plain group rename type.
                            TrackingPointManager.Instance.TryTrackScreenGroup(
                                renameOp, () =>
                                    TrackingPointBuilder.BuildScreenGroupProperties(renameOp, newName));
                        }
                    }
                }
            }
        }

        private void Border_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Border? b = sender as Border;
            if (b != null)
            {
                TreeGroupItemModel? model = b.DataContext as TreeGroupItemModel;
                if (model != null)
                {
                    // 双击折叠/展开，避免抢走单击选中与全局右键菜单；点击行内箭头由 ExpanderImage 处理
                    if (e.ClickCount == 2 && !IsGroupExpanderArrowClick(e.OriginalSource as DependencyObject))
                    {
                        ToggleGroupExpand(model);
                        e.Handled = true;
                        return;
                    }

                    // 改为编辑模式时，当单击名称进入编辑；双击编辑框生效时只退出编辑;当从编辑切换非编辑，需要失去焦点
                    if (!model.IsEditing || e.OriginalSource != b.FindName("editName"))
                    {
                        // 失去焦点事件
                        model.IsEditing = false;
                    }
                }
            }
        }

        private void EditName_Loaded(object sender, RoutedEventArgs e)
        {
            TextBox? textBox = sender as TextBox;
            if (textBox != null)
            {
                try
                {
                    // Properties are read by reflection from whatever object is bound, so the
                    // TextBox works with any DataContext that exposes a string Name property.
                    string? name = (string?)textBox.DataContext.GetType().GetProperty("Name")
                        ?.GetValue(textBox.DataContext);
                    if (name != null)
                    {
                        // Tag stores the name at load time; editName_LostFocus restores this name
                        // when a new name is rejected.
                        textBox.Tag = name;

                        // If the bound object has no IsEditing property, GetProperty returns null
                        // and the call throws; the catch block below only logs it.
                        bool isEditing = (bool)textBox.DataContext.GetType()
                            .GetProperty(nameof(TreeGroupItemModel.IsEditing))
                            .GetValue(textBox.DataContext);
                        if (isEditing)
                        {
                            // Focus and select-all are queued at Background priority so they run
                            // after the TextBox has finished loading and layout, which a direct
                            // call during Loaded would precede.
                            textBox.Dispatcher.BeginInvoke(() =>
                            {
                                textBox.Focus();
                                textBox.SelectAll();
                            }, DispatcherPriority.Background);
                        }
                    }
                }
                catch (Exception ex)
                {
                    NLogHelper.LogDebug(ex.Message);
                }
            }
        }

        private void editName_LostFocus(object sender, RoutedEventArgs e)
        {
            TextBox? textBox = sender as TextBox;
            // The handler does nothing unless the control's DataContext is a list view model, even
            // though only the row's group model is used below.
            if (textBox != null && this.DataContext is AbsDeviceListViewModel)
            {
                TreeGroupItemModel? model = textBox.DataContext as TreeGroupItemModel;
                string newName = textBox.Text.Trim();
                string oldName = (textBox.Tag as string)!;
                if (string.IsNullOrEmpty(newName) && model != null)
                {
                    ResultBox.Instance.ShowResult(
                        ResourceDictionaryManager.GetResource("Common_RenameEmpty"),
                        ResultType.Warn);
                    // On an empty name only the model is reset to the Tag value, or to an empty
                    // string if Tag holds no string; Tag itself is left unchanged because of the
                    // early return.
                    model.Name = oldName ?? string.Empty;
                    return;
                }

                if (model != null)
                {
                    NLogHelper.LogDebug($"分组名称修改;旧值:{oldName}；新值:{newName};");
                    // Same pattern and rollback order as the Enter handler, but nested branches
                    // are used here instead of early returns so the Tag update at the end runs on
                    // both success and rejection.
                    if (!
                        RegexHelper.IsTryMatch(newName, @"^[\p{L}\p{N}\p{M} ~!@#\$^&\-_+=.]{1,64}$",
                            RegexOptions.None))
                    {
                        textBox.Text = model.Name = oldName!;
                        ResultBox.Instance.ShowResult(
                            ResourceDictionaryManager.GetResource("Common_RenameFailed"),
                            ResultType.Warn);
                        NLogHelper.LogDebug("分组名称长度不符,旧值为：" + oldName);
                    }
                    else
                    {
                        NLogHelper.LogDebug("分组名称修改，新值为：" + newName);

                        model.Name = newName;

                        if (DeviceListService.CheckGroupNameExists(textBox.DataContext as TreeItemModel))
                        {
                            NLogHelper.LogDebug("分组名称已存在,旧值为：" + oldName);

                            textBox.Text = model.Name = oldName!;
                            ResultBox.Instance.ShowResult(
                                ResourceDictionaryManager.GetResource("GroupNameExit"),
                                ResultType.Warn);
                        }
                        else
                        {
                            NLogHelper.LogDebug("分组名称修改成功，新值为：" + newName);

                            // 成功则退回
                            if (model.IsEditing)
                            {
                                model.IsEditing = false;
                            }
                            
                            DeviceListService.Instance.UpdateDeviceGroupModel(model);

                            // 屏幕跟踪 - 分组操作 - 重命名
                            var renameOp = model.Level > 1
                                ? ScreenGroupOperationType.RenameSubGroup
                                : ScreenGroupOperationType.RenameGroup;
                            TrackingPointManager.Instance.TryTrackScreenGroup(
                                renameOp, () =>
                                    TrackingPointBuilder.BuildScreenGroupProperties(renameOp, newName));
                        }
                    }

                    // Tag is set to the text now shown, which is the accepted name or the restored
                    // one, so the next rename is compared against it.
                    textBox.Tag = textBox.Text;
                }
            }
        }

        private void editName_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            TextBox? textBox = sender as TextBox;
            if (textBox != null)
            {
                if (textBox.IsVisible)
                {
                    // Whenever the editor becomes visible it takes focus and selects all its text,
                    // so typing replaces the whole name; hiding it does nothing here.
                    textBox.Focus();
                    textBox.SelectAll();
                }
            }
        }
    }
}
