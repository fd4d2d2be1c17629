/*
 * Window for adding or editing a demo virtual device; it is owned by the main window and sized to
 * it. Once loaded, it passes the model to its AddVirtualDeviceViewModel; on confirm it closes and
 * runs the caller's callback only if the view model reports success.
 */
using System;
using Brireria.Base.Utils.Helper;
using brireria.Core.Device.Model.Device;
using Brireria.UI.Device.ViewModel.Demo;
using System.Windows;

namespace Brireria.UI.Device.View.Demo;

/// <summary>
/// AddVirtualDeviceWindow.xaml 的交互逻辑
/// </summary>
public partial class AddVirtualDeviceWindow : Window
{
    /// <summary>
    /// Null means add mode; a model means edit mode, which also changes the window title.
    /// </summary>
    DeviceModel _deviceModel;
    public AddVirtualDeviceWindow(DeviceModel deviceModel = null)
    {
        this.InitializeComponent();
        this._deviceModel = deviceModel;
        this.Owner = Application.Current.MainWindow;
        // Copies the main window's size once, at construction; later resizes of the main window
        // are not followed.
        this.Width = Application.Current.MainWindow.ActualWidth;
        this.Height = Application.Current.MainWindow.ActualHeight;
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        this.Close();
    }
    private void FrameworkElement_OnLoaded(object sender, RoutedEventArgs e)
    {
        // Runs at Loaded, when the DataContext assigned elsewhere is available; with any other
        // DataContext type the model is not passed on.
        if (this.DataContext is AddVirtualDeviceViewModel vpVM)
        {
            vpVM.SetDeviceModel(_deviceModel);
        }
        if (this._deviceModel != null)
        {
            this.Title = ResourceDictionaryManager.GetResource("Demo_Edit_Device");
        }
    }

    /// <summary>
    /// Assigned by the caller; it is invoked only after a successful confirm, just before the
    /// window closes.
    /// </summary>
    public Action OnConfirmAction;
    private void ConfirmButton_OnClick(object sender, RoutedEventArgs e)
    {
        if (this.DataContext is AddVirtualDeviceViewModel vpVM)
        {
            var result = vpVM.OnConfirm();
            // On a false result the window stays open and the callback is not run.
            if (result)
            {
                OnConfirmAction?.Invoke();
                this.Close();
            }
        }
    }
}
