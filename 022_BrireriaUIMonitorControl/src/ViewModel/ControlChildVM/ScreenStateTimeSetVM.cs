/*
 * Edits a timed screen on/off schedule as ScreenStateCondition items and exchanges it with the
 * device through ScreenStatusService. LoadData converts the device's JSON conditions and replaces
 * the list on the UI dispatcher. ApplyAsync validates and sorts the list with BuildSolution, then
 * turns the service callback into a Task through a TaskCompletionSource. ReadConditions and
 * BuildSolution are static and hold the conversion in both directions.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows.Input;
using Brireria.Base.Uitls.Models;
using Brireria.Bll.Device.Control;
using brireria.Core.Device.Control.ScreenStatus.Model;
using Microsoft.Practices.Composite.Presentation.Commands;
using Newtonsoft.Json.Linq;

namespace Brireria.UI.MonitorControl.ViewModel.ControlChildVM
{
    /// <summary>
    /// 定时屏幕状态方案：从设备读取，增删时间点后按时间先后下发。
    /// 每个条件为 { "time": "HH:mm", "status": "OPEN" | "CLOSE" }。
    /// </summary>
    public class ScreenStateTimeSetVM : ViewModelBase
    {
        public ObservableCollection<ScreenStateCondition> Conditions { get; } = new ObservableCollection<ScreenStateCondition>();

        public ICommand AddCommand => new DelegateCommand<object>(_ => Conditions.Add(new ScreenStateCondition()));

        /// <summary>
        /// A parameter that is not a ScreenStateCondition becomes null and removes nothing.
        /// </summary>
        public ICommand DeleteCommand => new DelegateCommand<object>(item => Conditions.Remove(item as ScreenStateCondition));

        public void LoadData()
        {
            ScreenStatusService.Instance.GetTimingScreenState(result =>
            {
                if (result is { IsSuccess: true, Data: not null })
                {
                    var conditions = ReadConditions(result.Data);
                    System.Windows.Application.Current?.Dispatcher.InvokeAsync(() =>
                    {
                        // Clearing first means the device's schedule replaces any unsaved edits.
                        Conditions.Clear();
                        foreach (var condition in conditions)
                        {
                            Conditions.Add(condition);
                        }
                    });
                }
            });
        }

        /// <summary>
        /// 下发方案；有时间不是 HH:mm 的时间点时不下发并返回 false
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
            ScreenStatusService.Instance.SetTimingScreenState(solution, result => tcs.TrySetResult(result != null && result.IsSuccess));
            return tcs.Task;
        }

        public static List<ScreenStateCondition> ReadConditions(ScreenStatusSolution solution)
        {
            // A missing time becomes 00:00. Any status other than CLOSE in any letter case,
            // including a missing one, becomes open: "close" gives IsOpen false, and "OFF" gives
            // true.
            return solution.Conditions.Select(c => new ScreenStateCondition
            {
                Time = (string)c["time"] ?? "00:00",
                IsOpen = !string.Equals((string)c["status"], "CLOSE", StringComparison.OrdinalIgnoreCase),
            }).ToList();
        }

        /// <summary>
        /// 按时间先后排好的方案；有无效时间时为 null
        /// </summary>
        public static ScreenStatusSolution BuildSolution(IEnumerable<ScreenStateCondition> conditions)
        {
            var list = conditions.ToList();
            // One invalid time, such as "25:00", rejects the whole schedule. An empty list passes
            // and yields an empty schedule.
            if (list.Any(c => !TimeSpan.TryParseExact(c.Time, @"hh\:mm", CultureInfo.InvariantCulture, out _)))
            {
                return null;
            }

            return new ScreenStatusSolution
            {
                Conditions = list.OrderBy(c => c.Time, StringComparer.Ordinal)
                    .Select(c => new JObject { ["time"] = c.Time, ["status"] = c.IsOpen ? "OPEN" : "CLOSE" })
                    .ToList(),
            };
        }
    }
}
