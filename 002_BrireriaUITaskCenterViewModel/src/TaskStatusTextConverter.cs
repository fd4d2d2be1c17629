/*
 * Turns a CustomTaskStatus into localized display text for WPF bindings. The status picks a
 * language resource key, and ResourceDictionaryManager resolves that key; converting back is not
 * supported.
 */
using Brireria.Base.Utils.Helper;
using Brireria.Core.TaskCenter;
using System;
using System.Globalization;
using System.Windows.Data;

namespace Brireria.UI.TaskCenter.ViewModel
{
    /// <summary>
    /// 任务状态的显示文字（语言键）：完成、失败、下载中、等待中，其余状态都是进行中
    /// </summary>
    public class TaskStatusTextConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Any value outside the four listed statuses falls through to the running key,
            // including null or an object that is not a status.
            return ResourceDictionaryManager.GetResource(value switch
            {
                CustomTaskStatus.Completed => "TaskCenter_Completed",
                CustomTaskStatus.Failed => "TaskCenter_Failed",
                CustomTaskStatus.Downloading => "TaskCenter_DownloadRunning",
                CustomTaskStatus.Waiting => "TaskCenter_Waiting",
                _ => "TaskCenter_Running"
            });
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
