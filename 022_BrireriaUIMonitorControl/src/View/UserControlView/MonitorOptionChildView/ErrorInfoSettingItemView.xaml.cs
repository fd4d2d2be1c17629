/*
 * Runs hover popups and click-through navigation for an error-info setting item whose DataContext
 * is either a single-device or a group view model. Moving the mouse onto either grid opens a popup
 * anchored to that grid's arrow icon. The leave handlers on the grid and on the popup content
 * close it only once the pointer is over neither, and each open or close is mirrored into the
 * shared base view model. Clicks record a tracking event for single devices and route to the
 * device operation log. Load, unload and DataContext changes keep at most one view model's
 * language handler attached while the control is loaded.
 */
using Brireria.Base.TrackingPoint.Models.Enums;
using Brireria.UI.Common.Component;
using Brireria.UI.Common.Helper;
using Brireria.UI.MonitorControl.Helper;
using Brireria.UI.MonitorControl.ViewModel.Home.SettingItem;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Brireria.UI.MonitorControl.View.UserControlView.MonitorOptionChildView;

/// <summary>
/// ErrorInfoSettingItemView.xaml 的交互逻辑
/// </summary>
public partial class ErrorInfoSettingItemView : UserControl
{
    /// <summary>
    /// Holds the view model whose language handler this view manages, or the context recorded
    /// before load; DetachLanguageHandler resets it to null.
    /// </summary>
    private object _languageHandlerTarget;

    /// <summary>
    /// 构造函数
    /// </summary>
    public ErrorInfoSettingItemView()
    {
        InitializeComponent();
        // DataContext can change before Loaded and after Unloaded, so attaching is driven by all
        // three events rather than done once in the constructor.
        DataContextChanged += OnDataContextChanged;
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Before the control is loaded nothing is attached: a different new context detaches the
        // previous target and is only recorded, and OnLoaded does the attach.
        if (!IsLoaded)
        {
            if (_languageHandlerTarget != e.NewValue)
            {
                DetachLanguageHandler();
                _languageHandlerTarget = e.NewValue;
            }

            return;
        }

        // While loaded, a context swap detaches the old view model first, so its handler is not
        // left attached alongside the new one.
        DetachLanguageHandler();
        AttachLanguageHandler(e.NewValue);
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Detaching first covers a reload and any context recorded before load; then the current
        // DataContext is attached.
        DetachLanguageHandler();
        AttachLanguageHandler(DataContext);
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        // Releases the handler on unload; a later Loaded reattaches to whatever DataContext is set
        // at that time.
        DetachLanguageHandler();
    }

    /// <summary>
    /// Only the two supported view model types are attached and recorded; any other target,
    /// including null, leaves _languageHandlerTarget at the null that both callers' preceding
    /// detach left behind.
    /// </summary>
    private void AttachLanguageHandler(object target)
    {
        switch (target)
        {
            case ErrorInfoSettingItemViewModel deviceViewModel:
                deviceViewModel.AttachLanguageHandler();
                _languageHandlerTarget = deviceViewModel;
                break;
            case ErrorInfoSettingItemGroupViewModel groupViewModel:
                groupViewModel.AttachLanguageHandler();
                _languageHandlerTarget = groupViewModel;
                break;
        }
    }

    private void DetachLanguageHandler()
    {
        switch (_languageHandlerTarget)
        {
            case ErrorInfoSettingItemViewModel deviceViewModel:
                deviceViewModel.DetachLanguageHandler();
                break;
            case ErrorInfoSettingItemGroupViewModel groupViewModel:
                groupViewModel.DetachLanguageHandler();
                break;
        }

        // Cleared even when the target was of another type, so a second detach does nothing until
        // a new attach.
        _languageHandlerTarget = null;
    }

    private void leftGrid_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        CloseDevicePopup();
        // A click on the grid itself asks for tab 0; the entry type tells the tracking call
        // whether the device side or the program side was clicked.
        NavigateToDeviceOperationLog(0, TerminalControlOperationType.PCControlRotation);
        // Marking the preview press handled stops further routing, so elements inside the grid do
        // not also react to this click.
        e.Handled = true;
    }

    private void rightGrid_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        CloseProgramPopup();
        NavigateToDeviceOperationLog(0, TerminalControlOperationType.StartNormalMode);
        e.Handled = true;
    }

    private void leftGrid_MouseEnter(object sender, MouseEventArgs e)
    {
        // The popup opens only while deviceImg is not visible and the arrow icon exists; placement
        // is rebuilt on every enter and anchored to the icon through the helper's custom callback.
        if (deviceImg.Visibility != Visibility.Visible && arrowdownIcon is { } icon)
        {
            devicePopup.PlacementTarget = icon;
            devicePopup.Placement = System.Windows.Controls.Primitives.PlacementMode.Custom;
            devicePopup.CustomPopupPlacementCallback = PopupPlacementHelper.CreateRightAlignAboveCallback(42d, 8d);
            OpenDevicePopup();
        }
    }

    private void leftGrid_MouseLeave(object sender, MouseEventArgs e)
    {
        // Moving from the grid onto the popup or its arrow keeps the popup open;
        // devicePopupContent_MouseLeave closes it once the pointer leaves the popup as well.
        if (devicePopup.IsMouseOver || arrowdownIcon.IsMouseOver)
        {
            return;
        }

        CloseDevicePopup();
    }

    private void rightGrid_MouseEnter(object sender, MouseEventArgs e)
    {
        // Same hover rules as the device side, applied to the program popup and its arrow icon.
        if (programImg.Visibility != Visibility.Visible && programArrowdownIcon is { } icon)
        {
            programPopup.PlacementTarget = icon;
            programPopup.Placement = System.Windows.Controls.Primitives.PlacementMode.Custom;
            programPopup.CustomPopupPlacementCallback = PopupPlacementHelper.CreateRightAlignAboveCallback(42d, 8d);
            OpenProgramPopup();
        }
    }

    private void rightGrid_MouseLeave(object sender, MouseEventArgs e)
    {
        if (programPopup.IsMouseOver || programArrowdownIcon.IsMouseOver)
        {
            return;
        }

        CloseProgramPopup();
    }

    private void DeviceMoreButton_Click(object sender, RoutedEventArgs e)
    {
        CloseDevicePopup();
        // A null tab index lets NavigateToDeviceOperationLog pick its default, which is 0 for a
        // single device and 1 for a group.
        NavigateToDeviceOperationLog(null, TerminalControlOperationType.PCControlRotation);
    }

    private void ProgramMoreButton_Click(object sender, RoutedEventArgs e)
    {
        CloseProgramPopup();
        NavigateToDeviceOperationLog(null, TerminalControlOperationType.StartNormalMode);
    }

    private void devicePopupContent_MouseLeave(object sender, MouseEventArgs e)
    {
        // Closes only if the pointer has not returned to the grid; this is the counterpart of the
        // check in leftGrid_MouseLeave.
        if (!leftGrid.IsMouseOver)
        {
            CloseDevicePopup();
        }
    }

    private void programPopupContent_MouseLeave(object sender, MouseEventArgs e)
    {
        if (!rightGrid.IsMouseOver)
        {
            CloseProgramPopup();
        }
    }

    private void OpenDevicePopup()
    {
        devicePopup.IsOpen = true;
        // The popup state is mirrored into the base view model's flag when the DataContext
        // supplies one; otherwise only the popup itself changes.
        if (TryGetBaseViewModel() is { } baseViewModel)
        {
            baseViewModel.DeviceIsOpen = true;
        }
    }

    private void CloseDevicePopup()
    {
        devicePopup.IsOpen = false;
        if (TryGetBaseViewModel() is { } baseViewModel)
        {
            baseViewModel.DeviceIsOpen = false;
        }
    }

    private void OpenProgramPopup()
    {
        programPopup.IsOpen = true;
        if (TryGetBaseViewModel() is { } baseViewModel)
        {
            baseViewModel.ProgramIsOpen = true;
        }
    }

    private void CloseProgramPopup()
    {
        programPopup.IsOpen = false;
        if (TryGetBaseViewModel() is { } baseViewModel)
        {
            baseViewModel.ProgramIsOpen = false;
        }
    }

    /// <summary>
    /// Returns the shared base view model from either supported DataContext type, or null for
    /// anything else, including a null DataContext.
    /// </summary>
    private ErrorInfoViewModelBase TryGetBaseViewModel()
    {
        return DataContext switch
        {
            ErrorInfoSettingItemViewModel deviceViewModel => deviceViewModel.BaseViewModel,
            ErrorInfoSettingItemGroupViewModel groupViewModel => groupViewModel.BaseViewModel,
            _ => null
        };
    }

    private bool NavigateToDeviceOperationLog(int? tabIndex, TerminalControlOperationType? entryOperationType = null)
    {
        // When the context does not allow the history view, both the navigation and its tracking
        // event are skipped.
        if (!CanNavigateToDeviceOperationLog())
        {
            return false;
        }

        if (entryOperationType.HasValue)
        {
            // Tracking runs before any router is checked; TrackSingleDeviceEntryClick records only
            // for a single-device context.
            TrackSingleDeviceEntryClick(entryOperationType.Value);
        }

        var parameters = new System.Collections.Generic.Dictionary<string, object>();
        if (tabIndex.HasValue)
        {
            parameters["index"] = tabIndex.Value;
        }

        switch (DataContext)
        {
            case ErrorInfoSettingItemViewModel:
                // For a single device the index falls back to 0, so a grid click (0) and the More
                // button (null) both open tab 0 through MonitorRouter. If that router is null,
                // nothing navigates, yet the method still returns true.
                parameters["index"] = tabIndex ?? 0;
                RouterManager.Instance.MonitorRouter?.NavigateTo(MonitorRouterName.DeviceOperationLogGroup, parameters);
                return true;
            case ErrorInfoSettingItemGroupViewModel:
                parameters["isGroup"] = true;
                // For a group, isGroup is added and the index falls back to 1, so a grid click
                // opens tab 0 while the More button (null) opens tab 1, both through the group
                // router.
                parameters["index"] = tabIndex ?? 1;
                RouterManager.Instance.ScreenSelectedGroupRouter?.NavigateTo(ScreenSelectedGroupRouterName.DeviceOperationLogGroup, parameters);
                return true;
            default:
                return false;
        }
    }

    private void TrackSingleDeviceEntryClick(TerminalControlOperationType operationType)
    {
        // Group contexts are not tracked; only a single device's DeviceMode is reported together
        // with the entry type.
        if (DataContext is not ErrorInfoSettingItemViewModel deviceViewModel)
        {
            return;
        }

        MonitorControlTrackingUtil.TrackDeviceEntryClick(operationType, deviceViewModel.DeviceMode);
    }

    private bool CanNavigateToDeviceOperationLog()
    {
        // A device needs its configuration's Monitoring.HistoryRecord to be true, and a missing
        // DeviceMode, SFConfig or ConfigInfo yields false. A group uses its own flag, and any
        // other context is refused.
        return DataContext switch
        {
            ErrorInfoSettingItemViewModel deviceViewModel => deviceViewModel.DeviceMode?.SFConfig?.ConfigInfo?.Monitoring.HistoryRecord == true,
            ErrorInfoSettingItemGroupViewModel groupViewModel => groupViewModel.CanNavigateToDeviceOperationLog,
            _ => false
        };
    }
}
