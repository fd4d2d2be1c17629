/*
 * Event handlers for the playlist editor control. AI editor callbacks pass delete and
 * replace-image requests to a coordinator, and a native call clears the media-drop loading state.
 * Menu and context-menu clicks are routed to the view models of tab lists looked up by name. Zoom
 * buttons step the shared _scale in tenths and resize the native preview only once winId is set.
 * The publish popup opens only when program checks report errors, a thumb splits the left area
 * between two regions, and task-bar clicks are forwarded to pLEditVM commands.
 */
using System;
using System.ComponentModel;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Brireria.Base.Log;
using Brireria.Base.Utils.Helper;
using Brireria.Core.Program.Models.Enums;
using Brireria.Core.Program.ProgramCheck;
using Brireria.UI.Common.Component.Lifecycle;
using Brireria.UI.Common.Component.Menus;
using Brireria.UI.Common.Enum;
using Brireria.UI.Common.View;
using Brireria.UI.Program.AiBeautify.Editor;
using Brireria.UI.Program.Models;
using Brireria.UI.Program.qt;
using Brireria.UI.Program.View.BottomTab;
using Brireria.UI.Program.ViewModel.AiBeautify.Editor;
using Brireria.UI.Program.ViewModel.BottomTab;

namespace Brireria.UI.Program.View;

/// <summary>
/// PlayListEdit.xaml 的交互逻辑
/// </summary>
public partial class PlayListEdit : LifecycleUserControl
{
    /// <summary>
    /// Serializes requestId, windowId and sessionId into JSON for the native call; windowId falls
    /// back to _winIdString when the event carries none. No exception reaches the caller. A library
    /// without this export or a missing DLL only logs a warning, and any other failure is logged as
    /// an error.
    /// </summary>
    private void ClearAiMediaDropLoading(string requestId, RtPreviewCefEvent editorEvent) {
        try {
            var request = new
            {
                requestId,
                windowId = editorEvent.WindowId ?? _winIdString,
                sessionId = editorEvent.SessionId,
            };
            // A non-zero return code means the native side rejected the request. It is logged but
            // not retried or raised.
            var code = RtPreviewDll.ClearCefMediaDropLoading(JsonSerializer.Serialize(request));
            if (code != 0) {
                NLogHelper.LogWarn(LogModuleType.SvgEditor, $"【AiBeautify】【EditorPanels】清除 mediaDrop loading 被拒绝 requestId={requestId} sessionId={editorEvent.SessionId} code={code}");
            }
        } catch (Exception ex) when (ex is EntryPointNotFoundException or DllNotFoundException) {
            NLogHelper.LogWarn(LogModuleType.SvgEditor, "【AiBeautify】【EditorPanels】当前 apppreviewcore.dll 不支持 clearCefMediaDropLoading：" + ex.Message);
        } catch (Exception ex) {
            NLogHelper.LogError(LogModuleType.SvgEditor, "【AiBeautify】【EditorPanels】清除 mediaDrop loading 失败。", ex);
        }
    }

    /// <summary>
    /// Returns a value only when obj is a JSON object and the property is a JSON string. A number
    /// such as 5, a JSON null or a missing property all yield null rather than text.
    /// </summary>
    private static string? GetMediaDropString(JsonElement obj, string name) {
        return obj.ValueKind == JsonValueKind.Object &&
               obj.TryGetProperty(name, out var value) &&
               value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;
    }

    /// <summary>
    /// The caller must pass a JSON object, because there is no ValueKind check here as in
    /// GetMediaDropString, and TryGetProperty throws InvalidOperationException for other kinds.
    /// Read value only when this returns true: a present but non-finite number can return false
    /// with a non-zero value.
    /// </summary>
    private static bool TryGetFiniteNumber(JsonElement obj, string name, out double value) {
        value = 0;
        return obj.TryGetProperty(name, out var raw) &&
               raw.ValueKind == JsonValueKind.Number &&
               raw.TryGetDouble(out value) &&
               double.IsFinite(value);
    }

    /// <summary>
    /// As an async void handler, every exception must be handled here or it would escape to the
    /// dispatcher. Cancellation of _htmlEditorLifecycle.Token is swallowed silently.
    /// ConfigureAwait(true) resumes on the UI thread, and a null coordinator makes the click a
    /// no-op.
    /// </summary>
    private async void OnAiEditorDeleteRequested(object? sender, EventArgs e) {
        try {
            if (_aiEditorCoordinator != null) {
                await _aiEditorCoordinator
                    .DeleteSelectedAsync(_htmlEditorLifecycle.Token)
                    .ConfigureAwait(true);
            }
        } catch (OperationCanceledException) {
            // Editor closed.
        } catch (Exception ex) {
            NLogHelper.LogError(LogModuleType.SvgEditor, "【AiBeautify】【EditorPanels】删除元素失败。", ex);
        }
    }

    private async void OnAiEditorReplaceImageRequested(object? sender, EventArgs e) {
        try {
            // The picker callback writes picked and closes the window itself. replaceWindow is
            // declared before it is assigned so the lambda can refer to it.
            WidgetMediaStore? picked = null;
            ReplaceWindow? replaceWindow = null;
            replaceWindow = new ReplaceWindow(
                MediaTypeEnum.Image,
                null,
                item => {
                    picked = item;
                    replaceWindow?.Close();
                });
            // ShowDialog blocks until the window closes, so picked stays null when the user closes
            // it without choosing.
            replaceWindow.ShowDialog();
            // The coordinator is checked after the modal dialog returns, so a coordinator cleared
            // meanwhile skips the replace.
            if (picked == null || _aiEditorCoordinator == null) {
                return;
            }

            await _aiEditorCoordinator
                .ReplaceSelectedImageAsync(picked.FilePath, picked.FileName, _htmlEditorLifecycle.Token)
                .ConfigureAwait(true);
        } catch (OperationCanceledException) {
            // Editor closed.
        } catch (Exception ex) {
            NLogHelper.LogError(LogModuleType.SvgEditor, "【AiBeautify】【EditorPanels】替换图片失败。", ex);
        }
    }

    /// <summary>
    /// Logs the error code, message and data, but the user always sees the same localized failure
    /// text whatever the code.
    /// </summary>
    private void OnAiEditorCommandFailed(object? sender, AiBeautifyEditorCommandFailedEventArgs e) {
        NLogHelper.LogWarn(
            LogModuleType.SvgEditor,
            $"【AiBeautify】【EditorPanels】操作失败 code={e.Result.ErrorCode} message={e.Result.ErrorMessage} data={e.Result.Data}");
        ResultBox.Instance.ShowResult(
            ResourceDictionaryManager.GetResource("AiBeautify_Overlay_FailBeautify"),
            ResultType.Error);
    }

    /// <summary>
    /// Reacts only when EditingSelection changes while a selection exists. In AI panel mode it
    /// moves the property tab from index 0 to 1 and leaves any other chosen tab alone.
    /// </summary>
    private void OnAiEditorPropertiesPropertyChanged(object? sender, PropertyChangedEventArgs e) {
        if (e.PropertyName != nameof(AiBeautifyPropertyPanelViewModel.EditingSelection) ||
            _aiEditorProperties is not { HasSelection: true }) {
            return;
        }

        if (pLEditVM.IsAiBeautifyEditorPanelMode && pLEditVM.SelectedPropertySettingIndex == 0) {
            pLEditVM.SelectedPropertySettingIndex = 1;
        }
    }

    /// <summary>
    /// Compares the values as GUIDs, so case and braces do not matter: "{A...}" equals "a...". If
    /// either side fails to parse, including two nulls, the result is false.
    /// </summary>
    private static bool UuidEquals(string? left, string? right) {
        var leftOk = Guid.TryParse(left, out var leftGuid);
        var rightOk = Guid.TryParse(right, out var rightGuid);
        return leftOk && rightOk && leftGuid == rightGuid;
    }

    //顶部菜单栏,由于下拉里面又有下拉，所以要重写Click事件
    #region 顶部菜单栏
    /// <summary>
    /// 指定MenuItem的Click事件
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void MenuItem_Click(object sender, RoutedEventArgs e)
    {
        // Each click flips IsSubmenuOpen, so clicking the same item again closes its submenu.
        if (sender is not TopMenuItem topMenuItem) return;
        topMenuItem.IsSubmenuOpen = !topMenuItem.IsSubmenuOpen;
    }

    //发布按钮悬停展开提示
    private void PublishButton_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
    {
        // The hint popup is shown only while the program check reports errors. An empty list
        // leaves it closed.
        var list = ProgramCheckManager.GetInstance().GetProgramErrorData();
        if (list.Count == 0)
        {
            NLogHelper.LogInfo("PublishButton_MouseEnter GetProgramErrorData().Count == 0. Do not show PublishCheckWindow");
            return;
        }

        if (sender is Button item)
        {
            PopupWindow.PlacementTarget = item;

            // Diagnostic: log popup size and DPI at positioning time
            if (PopupWindow.Child is UserControl popupChild)
            {
                // Force measure so ActualWidth is available before layout
                if (popupChild.ActualWidth <= 0 || popupChild.ActualHeight <= 0)
                {
                    // Measuring with infinite space and arranging at DesiredSize fills ActualWidth
                    // and ActualHeight before the first layout pass. Here those sizes are used
                    // only for the log line.
                    popupChild.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                    popupChild.Arrange(new Rect(popupChild.DesiredSize));
                }
                double actualPopupWidth = popupChild.ActualWidth > 0 ? popupChild.ActualWidth : popupChild.Width;
                NLogHelper.LogInfo(LogModuleType.DefaultLog,
                    $"[PlayListEdit] PublishButton_MouseEnter popup layout: btnWidth={item.ActualWidth}, popupWidth={actualPopupWidth}, dpiScale={dpiScale} (using Custom placement)");
            }
            else
            {
                NLogHelper.LogInfo(LogModuleType.DefaultLog, "[PlayListEdit] PublishButton_MouseEnter PopupWindow.Child is null, skip positioning");
            }
        }

        // Closing and then reopening makes an already open popup be placed again against the
        // current PlacementTarget.
        PopupWindow.IsOpen = false;
        PopupWindow.IsOpen = true;

           
        
        // Removing the handler before adding it keeps repeated hovers from attaching
        // PopupWindow_MouseMove more than once.
        PopupWindow.MouseMove -= PopupWindow_MouseMove;
        PopupWindow.MouseMove += PopupWindow_MouseMove;
        
    }

    private void PopupWindow_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
    {
        var child = PopupWindow.Child as System.Windows.FrameworkElement;
        if (child == null) return;

        // The kept-open area is the child plus a 40-unit band above its top edge, in child
        // coordinates. For a 300×200 child that is x 0..300 and y −40..200, and the pointer
        // anywhere else closes the popup.
        var popupBounds = new Rect(0, -40, child.ActualWidth, child.ActualHeight + 40);

        Point mousePosition = e.GetPosition(child);
        if (!popupBounds.Contains(mousePosition))
        {
            NLogHelper.LogInfo(LogModuleType.DefaultLog,
                $"[PlayListEdit] PopupWindow_MouseMove close popup: mouse={mousePosition}, bounds={popupBounds}, horizOffset={PopupWindow.HorizontalOffset}, vertOffset={PopupWindow.VerticalOffset}, dpiScale={dpiScale}");
            PopupWindow.IsOpen = false;
        }
    }

    /// <summary>
    /// 发布菜单 右键 Office菜单项
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void DeleteOffice_Click(object sender, RoutedEventArgs e)
    {
        // 1. 获取触发命令的 MenuItem
        if (!(sender is MenuItem menuItem)) return;

        // 2. 获取挂载的控件
        var officeTabItemControl = playTabControl.FindName("OfficeTabItem");
        // 3. 从按钮的 DataContext 获取数据（这是对应列表项的 Model 对象）
        var dataContext = menuItem.DataContext;
        // The target item comes from the menu item's DataContext. Without it there is nothing to
        // delete.
        if (dataContext == null) return;
        // 2. 确定目标是哪个控件
        if (officeTabItemControl is DocumentWidgetListControl docListControl)
        {
            if (docListControl.ViewModel != null)
            {
                docListControl.ViewModel.DeleteOfficeItemCommand.Execute(dataContext);
            }
        }
        else if (officeTabItemControl is TabWidgetListControl tabListControl)
        {
            // The office tab can host either control type. A TabWidgetListControl may carry an
            // office or a table view model, and the table one deletes through DeleteMediaCommand.
            // Any other control or DataContext type leaves the click unhandled.
            if (tabListControl.DataContext is OfficeWidgetListControlViewModel officeViewModel)
            {
                officeViewModel.DeleteOfficeItemCommand.Execute(dataContext);
            }
            else if (tabListControl.DataContext is TableWidgetListControlViewModel tableViewModel)
            {
                tableViewModel.DeleteMediaCommand.Execute(dataContext);
            }
        }
    }

    /// <summary>
    /// Acts only when ExcelTabItem is a TabWidgetListControl whose DataContext is a
    /// TableWidgetListControlViewModel. Otherwise it returns silently. The rename and delete
    /// handlers below follow the same lookup.
    /// </summary>
    private void MenuItem_OnEditClick(object sender, RoutedEventArgs e)
    {
        if (!(sender is MenuItem menuItem)) return;
        var tableTabItemControl = playTabControl.FindName("ExcelTabItem");
        var dataContext = menuItem.DataContext;
        if (dataContext == null ) return;

        if (!(tableTabItemControl is TabWidgetListControl tabListControl)) return;
        if (!(tabListControl.DataContext is TableWidgetListControlViewModel tableViewModel))return;
        
        tableViewModel.EditMediaCommand.Execute(dataContext);
    }
    
    /// <summary>
    /// Same lookup as the edit handler, sending the item to RenameMediaCommand.
    /// </summary>
    private void MenuItem_OnRenameClick(object sender, RoutedEventArgs e)
    {
        if (!(sender is MenuItem menuItem)) return;
        var tableTabItemControl = playTabControl.FindName("ExcelTabItem");
        var dataContext = menuItem.DataContext;
        if (dataContext == null ) return;

        if (!(tableTabItemControl is TabWidgetListControl tabListControl)) return;
        if (!(tabListControl.DataContext is TableWidgetListControlViewModel tableViewModel))return;
        
        tableViewModel.RenameMediaCommand.Execute(dataContext);
    }
    
    /// <summary>
    /// Same lookup again, sending the item to DeleteMediaCommand.
    /// </summary>
    private void MenuItem_OnDelClick(object sender, RoutedEventArgs e)
    {
        if (!(sender is MenuItem menuItem)) return;
        var tableTabItemControl = playTabControl.FindName("ExcelTabItem");
        var dataContext = menuItem.DataContext;
        if (dataContext == null ) return;

        if (!(tableTabItemControl is TabWidgetListControl tabListControl)) return;
        if (!(tabListControl.DataContext is TableWidgetListControlViewModel tableViewModel))return;
        
        tableViewModel.DeleteMediaCommand.Execute(dataContext);
    }

    #endregion

    #region 缩放区域设置
    /// <summary>
    /// 减号
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void LessAreaClick(object sender, RoutedEventArgs e)
    {
        // 检查是否已经达到最小比例
        if (Math.Abs(_scale - 0.1) < 1e-9)
        {
            // 如果已经是0.1，不再减小
            return;
        }

        // 先尝试调整到当前比例的整数倍
        double floorRatio = Math.Floor(_scale * 10) / 10;

        // 如果整数化后与当前比例不同，直接使用整数化的比例
        if (Math.Abs(floorRatio - _scale) < 1e-9)
        {
            // 如果已经是整数倍，正常减小0.1
            _scale -= 0.1;
        }
        else
        {
            // 否则使用向下取整到最近的0.1的倍数
            _scale = floorRatio;
        }

        // By this point _scale has dropped by one tenth or snapped down to the nearest tenth. For
        // example, 0.8 becomes 0.7, and 0.75 becomes 0.7 rather than 0.65. The 1e-9 tolerance
        // absorbs float drift: 0.7000000000000001 counts as a whole tenth and goes to 0.6. A scale
        // of exactly 0.1 ignores the click.
        UpdateScaleText();
        // The text always shows the new scale. The native window is resized only once a handle
        // exists, so a scale chosen before that waits for a later resize.
        if (winId != IntPtr.Zero)
        {
            UpdateWindowSize();
        }
    }

    /// <summary>
    /// 加号
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void MoreAreaClick(object sender, RoutedEventArgs e)
    {
        // 检查是否已经达到最大比例
        if (_scale < 4)
        {
            // 先尝试调整到当前比例的整数倍
            double ceilingRatio = Math.Ceiling(_scale * 10) / 10;

            // 如果整数化后与当前比例不同，直接使用整数化的比例
            if (Math.Abs(ceilingRatio - _scale) < 1e-9)
            {
                // 如果已经是整数倍，正常增加0.1
                _scale += 0.1;
            }
            else
            {
                // 否则使用向上取整到最近的0.1的倍数
                _scale = ceilingRatio;
            }

            // Clicks are ignored once _scale reaches 4. Below that it rises by a tenth or snaps up
            // to the next tenth: 1.2 becomes 1.3, 1.25 becomes 1.3 and 3.95 becomes 4.0.
            UpdateScaleText();
            if (winId != IntPtr.Zero)
            {
                UpdateWindowSize();
            }
        }
    }

    /// <summary>
    /// 1：1显示
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void OneToOneClick(object sender, RoutedEventArgs e)
    {
        // Resetting to exactly 1.0 puts the scale back on a whole tenth, so later plus and minus
        // clicks step cleanly from it.
        _scale = 1.0;
        UpdateScaleText();
        if (winId != IntPtr.Zero)
        {
            UpdateWindowSize();
        }
    }

    /// <summary>
    /// 自动适应
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void AutoFitClick(object sender, RoutedEventArgs e)
    {
        // The fit scale is worked out by AdjustWH rather than by the step rules used above.
        AdjustWH();
    }
    #endregion

    #region 发布区域

    /// <summary>
    /// 发布任务栏关闭按钮关闭发布任务栏
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void PublishTipClose_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Brings back the scene toolbar and hides all three task states together, so no stale
        // success, error or running bar remains.
        pLEditVM.IsShowSenceToolBar = true;
        pLEditVM.IsShowTaskSuccess=false;
        pLEditVM.IsShowTaskError=false;
        pLEditVM.IsShowTaskRunning=false;
    }

    #endregion

    #region TXT文本编辑

       private void TextReadEditor_SizeChanged(object sender, SizeChangedEventArgs e) 
       {
           UpdateReadLineNumbers();
       }
   
       private void TextReadEditor_TextChanged(object sender, TextChangedEventArgs e)
       {
   
       }
   
       /// <summary>
       /// Empty text returns early. Only "\r\n" counts as a line break, so text with bare "\n"
       /// breaks counts as one line. For example, "a\r\nb\r\n" splits into three entries, the last
       /// one empty.
       /// </summary>
       private void UpdateReadLineNumbers() 
       {
           if (string.IsNullOrEmpty(TextReadEditor.Text)) return;
   
           // 计算总行数
           var lines = TextReadEditor.Text.Split(new[] { "\r\n" }, StringSplitOptions.None);
           int totalLines = lines.Length;
       }
   
       private void CancelButton_Click(object sender, RoutedEventArgs e)
       {
       // Closing the editor goes through the view model, which owns the visibility of the text
       // editor.
       pLEditVM.HideTextEdit();
           
       }

    #endregion

    #region 左侧宽度拖拽控制
    /// <summary>
    /// While dragging, the thumb is shown at full opacity and the mouse is captured. The popup
    /// offset moves by the drag delta and is clamped to between 100 and gridLeft.ActualHeight −
    /// 250. With an 800-high grid, 40 becomes 100 and 600 becomes 550. When the grid is under 350
    /// high, values from 100 up are clamped to the lower upper bound.
    /// </summary>
    private void Thumb_DragDelta(object sender, DragDeltaEventArgs e)
    {
        resizeThumb.Background =
            ResourceDictionaryManager.GetResourceObj<SolidColorBrush>("BorderColor1", null);
        resizeThumb.Opacity = 1;
        
        (sender as Thumb)?.CaptureMouse(); // 捕获鼠标拖拽事件

        // 调整右侧区域高度，避免触碰边界
        var newVerticalOffset = thumbPopup.VerticalOffset + e.VerticalChange;
        if (newVerticalOffset < 100) // 最小高度限制
            newVerticalOffset = 100;
        else if (newVerticalOffset > gridLeft.ActualHeight - 250) // 最大高度限制
            newVerticalOffset = gridLeft.ActualHeight - 250;

        thumbPopup.VerticalOffset = newVerticalOffset;
    }

    private void thumbPopup_MouseEnter(object sender, MouseEventArgs e)
    {
    }

    private void thumbPopup_MouseLeave(object sender, MouseEventArgs e)
    {
        // Returns the thumb to a transparent, nearly invisible state once the pointer leaves the
        // popup.
        resizeThumb.Background = Brushes.Transparent;
        resizeThumb.Opacity = 0.01;
    }

    /// <summary>
    /// resizeThumb拖拽结束
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void resizeThumb_DragCompleted(object sender, DragCompletedEventArgs e)
    {
        // 动态调整 widGrid 高度，左侧滑动跟随右侧变化
        widGrid.Height = gridLeft.ActualHeight - thumbPopup.VerticalOffset;
    }

    /// <summary>
    /// Inverse of resizeThumb_DragCompleted, which sets widGrid.Height to the grid height minus the
    /// offset. Here the offset is recomputed from widGrid's height, so the split line follows
    /// widGrid's top edge: a 900 grid with a 300 widGrid gives an offset of 600.
    /// </summary>
    private void gridLeft_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        thumbPopup.VerticalOffset = gridLeft.ActualHeight - widGrid.ActualHeight;
    }
    #endregion

    #region 封面制作滚动区域
    /// <summary>
    /// 右侧滚动按钮
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void SceneToolbarRightBtn_Click(object sender, RoutedEventArgs e)
    {
        // Jumps straight to the far right instead of scrolling one step.
        SceneToolbarScroll.ScrollToRightEnd();
    }
    /// <summary>
    /// 左侧滚动按钮
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void SceneToolbarLeftBtn_Click(object sender, RoutedEventArgs e)
    {
        // Jumps straight to the far left instead of scrolling one step.
        SceneToolbarScroll.ScrollToLeftEnd();
    }

    #endregion

    #region 任务栏点击事件
         /// <summary>
         /// 正在发布任务栏点击
         /// </summary>
         /// <param name="sender"></param>
         /// <param name="e"></param>
         private void PublishingTask_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
         {
             // The clicked element is passed as the command parameter.
             pLEditVM.PublishingTaskCenterClickCommand.Execute(sender);
         }
     
         /// <summary>
         /// 发布错误任务栏点击
         /// </summary>
         /// <param name="sender"></param>
         /// <param name="e"></param>
         private void PublishErrorTask_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
         {
             // As with the running bar, the sender is the command parameter.
             pLEditVM.PublishErrorTaskCenterClickCommand.Execute(sender);
         }  

    private void OnAiCreationBtnClick(object sender, RoutedEventArgs e) {
        // The null-conditional makes the click a no-op while the view model is unset.
        pLEditVM?.OnAiEditAction();
    }

    #endregion
    



}
