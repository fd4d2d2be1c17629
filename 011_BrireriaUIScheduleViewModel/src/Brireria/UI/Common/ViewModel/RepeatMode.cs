/*
 * Holds the repeat settings of a schedule entry for binding: date range, daily time window,
 * all-day flag, repeat by day or by week, and the checked weekdays. Each public setter delegates
 * to a matching Set* method that updates the field and raises change notification, and calls
 * CallbackAction only when that method returns true. Calling Set* directly notifies the view
 * without calling back, so values can be loaded without triggering the owner. WeekDay items report
 * user clicks through the same OnChanged. IsValid checks the combination as a whole.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brireria.Base.Uitls.Models;

namespace Brireria.UI.Common.ViewModel
{
    /// <summary>
    /// 重复方式：日期范围、每天播放的时间段、按天或按星期重复。
    /// 界面改动属性后调用 CallbackAction；Set* 方法只赋值（通知界面），不调用 CallbackAction。
    /// </summary>
    public class RepeatMode : ViewModelBase
    {
        /// <summary>
        /// 重复类型，数值即下拉框中的序号
        /// </summary>
        public enum RepeatType
        {
            /// <summary>
            /// DAY is 0 and WEEK is 1, the default enum numbering that the dropdown index relies
            /// on.
            /// </summary>
            DAY,
            WEEK
        }

        private RepeatType _repeatTypeIndex = RepeatType.DAY;
        private DateTime _startDate = DateTime.Today;
        /// <summary>
        /// Nullable; IsValid treats a null end date as the start date.
        /// </summary>
        private DateTime? _endDate = DateTime.Today;
        private TimeSpan _startTime = TimeSpan.Zero;
        /// <summary>
        /// The default daily window covers the whole day, up to 23:59:59.
        /// </summary>
        private TimeSpan _endTime = new TimeSpan(23, 59, 59);
        private bool _isAllDay;

        /// <summary>
        /// Enum.GetValues yields Sunday through Saturday in value order, so the index in WeekDays
        /// equals (int)Day. Each item starts checked and reports its clicks through OnChanged.
        /// </summary>
        public RepeatMode()
        {
            // 默认一周七天都选中
            WeekDays = System.Enum.GetValues(typeof(DayOfWeek)).Cast<DayOfWeek>()
                .Select(d => new WeekDay(d, OnChanged)).ToList();
        }

        /// <summary>
        /// 界面修改后回调
        /// </summary>
        public Action<RepeatMode> CallbackAction { get; set; }

        public RepeatType RepeatTypeIndex
        {
            get => _repeatTypeIndex;
            set
            {
                if (SetRepeatTypeIndex(value))
                {
                    OnChanged();
                }
            }
        }

        /// <summary>
        /// Derived value without its own setter; SetRepeatTypeIndex raises its notification.
        /// </summary>
        public bool IsWeekRepeat => RepeatTypeIndex == RepeatType.WEEK;

        public DateTime StartDate
        {
            get => _startDate;
            set
            {
                if (SetStartDate(value))
                {
                    OnChanged();
                }
            }
        }

        public DateTime? EndDate
        {
            get => _endDate;
            set
            {
                if (SetEndDate(value))
                {
                    OnChanged();
                }
            }
        }

        /// <summary>
        /// 每天开始播放的时刻
        /// </summary>
        public TimeSpan StartTime
        {
            get => _startTime;
            set
            {
                if (SetStartTime(value))
                {
                    OnChanged();
                }
            }
        }

        /// <summary>
        /// 每天结束播放的时刻
        /// </summary>
        public TimeSpan EndTime
        {
            get => _endTime;
            set
            {
                if (SetEndTime(value))
                {
                    OnChanged();
                }
            }
        }

        /// <summary>
        /// 全天播放（忽略时间段）
        /// </summary>
        public bool IsAllDay
        {
            get => _isAllDay;
            set
            {
                if (SetIsAllDay(value))
                {
                    OnChanged();
                }
            }
        }

        /// <summary>
        /// 按星期重复时选中的星期，顺序为 DayOfWeek（周日起）
        /// </summary>
        public List<WeekDay> WeekDays { get; }

        public bool SetRepeatTypeIndex(RepeatType repeatType)
        {
            if (!SetProperty(ref _repeatTypeIndex, repeatType, nameof(RepeatTypeIndex)))
            {
                return false;
            }

            // IsWeekRepeat has no backing field, so bindings to it are refreshed here whenever the
            // type changes.
            RaisePropertyChanged(nameof(IsWeekRepeat));
            return true;
        }

        public bool SetStartDate(DateTime startDate) => SetProperty(ref _startDate, startDate, nameof(StartDate));

        public bool SetEndDate(DateTime? endDate) => SetProperty(ref _endDate, endDate, nameof(EndDate));

        public bool SetStartTime(TimeSpan startTime) => SetProperty(ref _startTime, startTime, nameof(StartTime));

        public bool SetEndTime(TimeSpan endTime) => SetProperty(ref _endTime, endTime, nameof(EndTime));

        public bool SetIsAllDay(bool isAllDay) => SetProperty(ref _isAllDay, isAllDay, nameof(IsAllDay));

        /// <summary>
        /// 设置选中的星期（不回调）；null 表示全选
        /// </summary>
        public void SetWeekDays(IEnumerable<DayOfWeek> days)
        {
            // Duplicates collapse in the HashSet, and an empty sequence unchecks all seven days.
            // SetChecked does not call back.
            var set = days == null ? null : new HashSet<DayOfWeek>(days);
            foreach (var weekDay in WeekDays)
            {
                weekDay.SetChecked(set == null || set.Contains(weekDay.Day));
            }
        }

        /// <summary>
        /// 结束日期不早于开始日期；非全天时结束时刻晚于开始时刻；按星期重复时至少选一天
        /// </summary>
        public bool IsValid()
        {
            // Only the date parts are compared, so an end on the same day as the start passes and
            // an end one day earlier fails.
            var endDate = EndDate ?? StartDate;
            if (endDate.Date < StartDate.Date)
            {
                return false;
            }

            // Equal times fail too, so a zero-length window is rejected; the window is not checked
            // when IsAllDay is set.
            if (!IsAllDay && EndTime <= StartTime)
            {
                return false;
            }

            // Day repeat ignores WeekDays entirely.
            return !IsWeekRepeat || WeekDays.Any(x => x.IsChecked);
        }

        /// <summary>
        /// Null-safe: changes made before an owner attaches a callback are simply not reported.
        /// </summary>
        private void OnChanged()
        {
            CallbackAction?.Invoke(this);
        }

        /// <summary>
        /// 一周中的一天及其选中状态
        /// </summary>
        public class WeekDay : ViewModelBase
        {
            /// <summary>
            /// The owner's OnChanged; it is invoked from the IsChecked setter only, never from
            /// SetChecked.
            /// </summary>
            private readonly Action _changed;
            /// <summary>
            /// Starts checked, matching the all-days default.
            /// </summary>
            private bool _isChecked = true;

            public WeekDay(DayOfWeek day, Action changed)
            {
                Day = day;
                _changed = changed;
            }

            public DayOfWeek Day { get; }

            public bool IsChecked
            {
                get => _isChecked;
                set
                {
                    if (SetChecked(value))
                    {
                        _changed?.Invoke();
                    }
                }
            }

            public bool SetChecked(bool isChecked) => SetProperty(ref _isChecked, isChecked, nameof(IsChecked));
        }
    }
}
