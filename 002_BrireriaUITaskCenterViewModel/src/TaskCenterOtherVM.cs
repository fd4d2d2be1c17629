/*
 * Three one-way WPF value converters turn a CustomTaskStatus into the Visibility of a task row's
 * buttons: delete shows for Complete or Error, retry only for Error, and open-file only for
 * Complete. Any value that is not a CustomTaskStatus, null included, gives Collapsed.
 */
using Microsoft.Practices.Composite.Presentation.Commands;
using Brireria.Core.TaskCenter;
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows;

namespace Brireria.UI.TaskCenter.ViewModel
{
    public class DeleteButtonVisibilityConverter : IValueConverter
    {
        // 根据任务状态决定按钮是否可见
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is CustomTaskStatus status)
            {
                // A finished task can be deleted whether it succeeded or failed; every other
                // status hides the button.
                return (status == CustomTaskStatus.Complete || status == CustomTaskStatus.Error) ? Visibility.Visible : Visibility.Collapsed;
            }
            return Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Bindings using this converter must be one-way, since any write-back throws.
            throw new NotSupportedException();
        }
    }
    public class RetryButtonVisibilityConverter : IValueConverter
    {
        // 根据任务状态决定按钮是否可见
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is CustomTaskStatus status)
            {
                // Example: Error gives Visible, while Complete or Running gives Collapsed.
                return status == CustomTaskStatus.Error ? Visibility.Visible : Visibility.Collapsed;
            }
            return Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
    public class OpenFileButtonVisibilityConverter : IValueConverter
    {
        // 根据任务状态决定按钮是否可见
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is CustomTaskStatus status)
            {
                // Only a successful task shows the open-file button, so it stays hidden for Error.
                return status == CustomTaskStatus.Complete ? Visibility.Visible : Visibility.Collapsed;
            }
            return Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
