/*
 * Edits the ambient-brightness mapping table. LoadData fetches the device's table and replaces
 * Segments on the UI thread. The add and delete commands change Segments locally. ApplyAsync
 * checks and sorts the rows through BuildSolution, sends the result, and turns the service
 * callback into a task that the dialog awaits.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using Brireria.Base.Uitls.Models;
using Brireria.Bll.Device.Control;
using brireria.Core.Device.Control.Brightness.Model;
using Microsoft.Practices.Composite.Presentation.Commands;

namespace Brireria.UI.MonitorControl.ViewModel.ControlChildVM
{
    /// <summary>
    /// 环境亮度映射表：从设备读取，增删分段后按环境亮度从低到高下发
    /// </summary>
    public class BrightnessMappingTableVM : ViewModelBase
    {
        public ObservableCollection<BrightnessSegment> Segments { get; } = new ObservableCollection<BrightnessSegment>();

        /// <summary>
        /// A new row takes the last row's ambient value plus one, with brightness 100. For example,
        /// after a last row at 30 the new row gets 31, and in an empty list the first row gets 0.
        /// It uses the last row, not the largest value, so after unsorted edits the new value can
        /// repeat an existing one, which BuildSolution then rejects.
        /// </summary>
        public ICommand AddCommand => new DelegateCommand<object>(_ => Segments.Add(new BrightnessSegment { EnvironmentBrightness = (Segments.LastOrDefault()?.EnvironmentBrightness ?? -1) + 1, Brightness = 100 }));

        /// <summary>
        /// A parameter that is not a BrightnessSegment becomes null, and nothing is removed.
        /// </summary>
        public ICommand DeleteCommand => new DelegateCommand<object>(item => Segments.Remove(item as BrightnessSegment));

        public void LoadData()
        {
            BrightnessService.Instance.GetAutoAdjustSolution(result =>
            {
                // A failed result, or one without data, leaves the current segments unchanged.
                if (result is { IsSuccess: true, Data: not null })
                {
                    // The bound collection is changed through the application dispatcher so that
                    // the UI-thread rule for collection changes holds wherever the callback runs.
                    System.Windows.Application.Current?.Dispatcher.InvokeAsync(() =>
                    {
                        Segments.Clear();
                        foreach (var segment in result.Data.SegmentList)
                        {
                            Segments.Add(segment);
                        }
                    });
                }
            });
        }

        /// <summary>
        /// 下发映射表；为空、亮度不在 0–100 或环境亮度重复时不下发并返回 false
        /// </summary>
        public Task<bool> ApplyAsync()
        {
            var solution = BuildSolution(Segments);
            // An invalid table stops here, and the device is not contacted.
            if (solution == null)
            {
                return Task.FromResult(false);
            }

            var tcs = new TaskCompletionSource<bool>();
            // The service callback completes the task: the result is true only for a non-null,
            // successful result, and TrySetResult ignores any later call.
            BrightnessService.Instance.SetAutoAdjustSolution(solution, result => tcs.TrySetResult(result != null && result.IsSuccess));
            return tcs.Task;
        }

        /// <summary>
        /// 按环境亮度从低到高排好的映射表；无效时为 null
        /// </summary>
        public static BrightnessAutoSolution BuildSolution(IEnumerable<BrightnessSegment> segments)
        {
            var list = segments.ToList();
            // A negative ambient value is also rejected. For example, rows 0→20, 50→60 and 50→80
            // fail because ambient 50 appears twice, and a row with brightness 101 fails the 0–100
            // range.
            if (list.Count == 0
                || list.Any(s => s.Brightness < 0 || s.Brightness > 100 || s.EnvironmentBrightness < 0)
                || list.Select(s => s.EnvironmentBrightness).Distinct().Count() != list.Count)
            {
                return null;
            }

            // Sorted by ambient brightness, so rows entered as 50, 10 and 30 are sent as 10, 30
            // and 50.
            return new BrightnessAutoSolution { SegmentList = list.OrderBy(s => s.EnvironmentBrightness).ToList() };
        }
    }
}
