/*
 * Code-behind for the screenshot window. It closes on its close button and saves the view model's
 * frozen frame as a PNG at a path chosen through a save dialog.
 */
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;
using Brireria.UI.Common.ViewModel;
using Microsoft.Win32;

namespace Brireria.UI.Common.View;

/// <summary>
/// 设备截图全屏窗口。DataContext 为 ScreenShotViewModel：监控方式显示实时截图，
/// 抓帧方式显示冻结的一帧，并可把这一帧保存为 PNG。
/// </summary>
public partial class ScreenShotWindows : Window
{
    public ScreenShotWindows()
    {
        InitializeComponent();
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void BtnDownload_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not ScreenShotViewModel { CanUseFrozenFrame: true } viewModel)
        {
            return;
        }

        // Falls back to the current time. The file name is the device Sn, an underscore and the
        // time formatted as yyyyMMddHHmmss, with Sn empty when ScreenShot is null.
        var time = viewModel.FrozenScreenShotTime ?? DateTime.Now;
        var dialog = new SaveFileDialog
        {
            Filter = "PNG|*.png",
            FileName = $"{viewModel.ScreenShot?.Sn}_{time:yyyyMMddHHmmss}.png"
        };
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(viewModel.FrozenFrameImage));
        // File.Create overwrites an existing file, which the save dialog asks the user to confirm
        // by default.
        using var stream = File.Create(dialog.FileName);
        encoder.Save(stream);
    }
}
