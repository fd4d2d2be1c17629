/*
 * Backs the add-schedule dialog: the chosen program and a RepeatMode, with a confirm command that
 * is enabled once a program is selected and the repeat settings pass IsValid. Changes on either
 * side re-query the command: the program setter does it directly, and RepeatMode does it through
 * the CallbackAction hooked up in the constructor. Picking a program and confirming are delegated
 * to actions set by the host.
 */
using System;
using System.Windows.Input;
using Brireria.Base.Uitls.Models;
using Brireria.Core.Program.Model.Data;
using Brireria.UI.Common.ViewModel;
using Microsoft.Practices.Composite.Presentation.Commands;

namespace Brireria.UI.Schedule.ViewModel.Component
{
    /// <summary>
    /// 新增排期条目窗口：选择节目，设置时间段和重复方式后确定
    /// </summary>
    public class AddScheduleViewModel : ViewModelBase
    {
        private PlayListData _selectedProgram;
        private DelegateCommand<object> _confirmCommand;

        public AddScheduleViewModel()
        {
            // Null-conditional because the command is only created on the first read of
            // ConfirmCommand; before that there is nothing to refresh.
            RepeatModeInfo.CallbackAction = _ => _confirmCommand?.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// 打开选择节目窗口；参数为选中节目后的回调
        /// </summary>
        public Action<Action<PlayListData>> SelectProgramAction { get; set; }

        /// <summary>
        /// 确定（节目已选、时间段合法时）
        /// </summary>
        public Action ConfirmAction { get; set; }

        public PlayListData SelectedProgram
        {
            get => _selectedProgram;
            set
            {
                SetProperty(ref _selectedProgram, value);
                _confirmCommand?.RaiseCanExecuteChanged();
            }
        }

        public RepeatMode RepeatModeInfo { get; } = new RepeatMode();

        /// <summary>
        /// 用编辑区选中的时段初始化：日期范围与每天的时间段
        /// </summary>
        public void InitDateTime(DateTime startDateTime, DateTime endDateTime)
        {
            // The date parts become the date range and the times of day become the daily window;
            // Set* methods notify the view without firing the callback.
            RepeatModeInfo.SetStartDate(startDateTime.Date);
            RepeatModeInfo.SetEndDate(endDateTime.Date);
            RepeatModeInfo.SetStartTime(startDateTime.TimeOfDay);
            RepeatModeInfo.SetEndTime(endDateTime.TimeOfDay);
        }

        /// <summary>
        /// A new command object is built on each read. A null result from the picker leaves the
        /// current program unchanged.
        /// </summary>
        public ICommand SelectProgramCommand => new DelegateCommand<object>(_ =>
            SelectProgramAction?.Invoke(program =>
            {
                if (program != null)
                {
                    SelectedProgram = program;
                }
            }));

        /// <summary>
        /// Created once and cached so that RaiseCanExecuteChanged reaches the same instance the
        /// view is bound to.
        /// </summary>
        public ICommand ConfirmCommand => _confirmCommand ??= new DelegateCommand<object>(
            _ => ConfirmAction?.Invoke(),
            _ => SelectedProgram != null && RepeatModeInfo.IsValid());
    }
}
