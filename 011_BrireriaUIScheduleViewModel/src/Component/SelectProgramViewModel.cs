/*
 * Backs the program picker: a bindable program list, a selection, and a confirm command that hands
 * the selection to ConfirmAction. The command is enabled only for a non-null selection whose
 * IsProgramCheckPass is true. The selection setter re-queries the command, so the button follows
 * the choice.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows.Input;
using Brireria.Base.Uitls.Models;
using Brireria.Core.Program.Model.Data;
using Microsoft.Practices.Composite.Presentation.Commands;

namespace Brireria.UI.Schedule.ViewModel.Component
{
    /// <summary>
    /// 选择节目窗口：只有通过检查的节目可以选定
    /// </summary>
    public class SelectProgramViewModel : ViewModelBase
    {
        private ObservableCollection<PlayListData> _programList = new ObservableCollection<PlayListData>();
        private PlayListData _selectedProgram;
        private DelegateCommand<object> _confirmCommand;

        public ObservableCollection<PlayListData> ProgramList
        {
            get => _programList;
            set => SetProperty(ref _programList, value);
        }

        public PlayListData SelectedProgram
        {
            get => _selectedProgram;
            set
            {
                SetProperty(ref _selectedProgram, value);
                // Null-safe until the first read of ConfirmCommand creates the command.
                _confirmCommand?.RaiseCanExecuteChanged();
            }
        }

        public Action<PlayListData> ConfirmAction { get; set; }

        /// <summary>
        /// 预选节目；null 表示不选
        /// </summary>
        public void SelectProgram(PlayListData playListData)
        {
            // Goes through the property setter so the confirm command is re-evaluated.
            SelectedProgram = playListData;
        }

        /// <summary>
        /// Cached so that the instance the view binds to is the one the setter refreshes.
        /// </summary>
        public ICommand ConfirmCommand => _confirmCommand ??= new DelegateCommand<object>(
            _ => ConfirmAction?.Invoke(SelectedProgram),
            _ => SelectedProgram != null && SelectedProgram.IsProgramCheckPass);
    }
}
