/*
 * Edits a timed brightness schedule of BrightnessCondition items and exchanges it with the device
 * through BrightnessService. LoadData fills the list on the UI dispatcher via Fill. ApplyAsync
 * validates and sorts through BuildSolution and completes its Task from the service callback.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows.Input;
using Brireria.Base.Uitls.Models;
using Brireria.Bll.Device.Control;
using brireria.Core.Device.Control.Brightness.Model;
using Microsoft.Practices.Composite.Presentation.Commands;

namespace Brireria.UI.MonitorControl.ViewModel.ControlChildVM
{
    /// <summary>
    /// 定时亮度方案：从设备读取，增删时间点后按时间先后下发
    /// </summary>
    public class TimeBrightnessSetVM : ViewModelBase
    {
        public ObservableCollection<BrightnessCondition> Conditions { get; } = new ObservableCollection<BrightnessCondition>();

        /// <summary>
        /// New points start at 00:00 with brightness 100.
        /// </summary>
        public ICommand AddCommand => new DelegateCommand<object>(_ => Conditions.Add(new BrightnessCondition { StartTime = "00:00", Brightness = 100 }));

        public ICommand DeleteCommand => new DelegateCommand<object>(item => Conditions.Remove(item as BrightnessCondition));

        public void LoadData()
        {
            BrightnessService.Instance.GetTimesAdjustSolution(result =>
            {
                if (result is { IsSuccess: true, Data: not null })
                {
                    System.Windows.Application.Current?.Dispatcher.InvokeAsync(() => Fill(result.Data.Conditions));
                }
            });
        }

        /// <summary>
        /// Drops the existing rows, then adds the given objects themselves, so editing a row
        /// changes those objects.
        /// </summary>
        public void Fill(IEnumerable<BrightnessCondition> conditions)
        {
            Conditions.Clear();
            foreach (var condition in conditions)
            {
                Conditions.Add(condition);
            }
        }

        /// <summary>
        /// 下发方案；有时间不是 HH:mm 或亮度不在 0–100 的时间点时不下发并返回 false
        /// </summary>
        public Task<bool> ApplyAsync()
        {
            var solution = BuildSolution(Conditions);
            if (solution == null)
            {
                return Task.FromResult(false);
            }

            var tcs = new TaskCompletionSource<bool>();
            // A null or unsuccessful result completes the task with false.
            BrightnessService.Instance.SetTimesAdjustSolution(solution, result => tcs.TrySetResult(result != null && result.IsSuccess));
            return tcs.Task;
        }

        /// <summary>
        /// 按时间先后排好的方案；有无效的时间点时为 null
        /// </summary>
        public static BrightnessTimingSolution BuildSolution(IEnumerable<BrightnessCondition> conditions)
        {
            var list = conditions.ToList();
            // The bounds are inclusive: 0 and 100 pass. A value of -1 or 101 in any one point
            // rejects the whole schedule, and ApplyAsync returns false without sending.
            if (list.Any(c => !TimeSpan.TryParseExact(c.StartTime, @"hh\:mm", CultureInfo.InvariantCulture, out _) || c.Brightness < 0 || c.Brightness > 100))
            {
                return null;
            }

            // Ordinal order equals time order for zero-padded HH:mm. The solution holds the same
            // condition objects as the list.
            return new BrightnessTimingSolution { Conditions = list.OrderBy(c => c.StartTime, StringComparer.Ordinal).ToList() };
        }
    }
}
