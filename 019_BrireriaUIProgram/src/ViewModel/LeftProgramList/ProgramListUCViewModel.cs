using System;
using System.Windows.Input;
using Brireria.Base.Uitls.Models;

namespace Brireria.UI.Program.ViewModel.LeftProgramList
{
    public class ProgramListUCViewModel : ViewModelBase
    {
        private ICommand? _loadedCommand;

        /// <summary>
        /// isJT picks the list implementation once. The choice is not changed later by this class.
        /// </summary>
        public ProgramListUCViewModel(bool isJT)
        {
            LocalProgramListUCDataContextChange(isJT);
        }

        /// <summary> 加载事件 </summary>
        public ICommand LoadedCommand
        {
            get
            {
                // Created on first access and always executable. Loaded currently does nothing.
                return _loadedCommand ??= new Microsoft.Practices.Composite.Presentation.Commands.DelegateCommand<object>(Loaded, arg => true);
            }
        }

        /// <summary>加载</summary>
        /// <param name="obj"></param>
        private void Loaded(object obj)
        {
        }

        private Action<int>? _selectJtProgramIdChangeAction;

        /// <summary>
        /// Callers set this after construction, so it is handed on to the JT list here.
        /// </summary>
        public Action<int>? SelectJtProgramIdChangeAction
        {
            get => _selectJtProgramIdChangeAction;
            set
            {
                _selectJtProgramIdChangeAction = value;
                if (LocalProgramListUCDataContext is LocalJTProgramListUCViewModel jtList)
                {
                    jtList.SelectJtProgramIdChangeAction = value;
                }
            }
        }

        private LocalProgramListUCViewModel? _localProgramListUCDataContext;

        /// <summary> 预览Model</summary>
        public LocalProgramListUCViewModel? LocalProgramListUCDataContext
        {
            get => _localProgramListUCDataContext;
            // raiseChanged notifies the view when the list view model is swapped.
            set => SetProperty(ref _localProgramListUCDataContext, value, raiseChanged: true);
        }

        /// <summary> 预览Model</summary>
        /// <param name="isJT"></param>
        private void LocalProgramListUCDataContextChange(bool isJT)
        {
            if (isJT)
            {
                LocalProgramListUCDataContext = new LocalJTProgramListUCViewModel { SelectJtProgramIdChangeAction = SelectJtProgramIdChangeAction };
            }
            else
            {
                LocalProgramListUCDataContext = new LocalCommonProgramListUCViewModel();
            }
        }
    }
}
