/*
 * Table tab of the bottom panel: lists Excel and Table entries from the media store table. It can
 * open a file with its shell-associated program, rename the stored display name through a prompt
 * box, and delete through the shared confirmation. Renaming changes the record in place and then
 * reloads the whole list from the table.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Input;
using Microsoft.Practices.Composite.Presentation.Commands;
using Brireria.Base.Log;
using Brireria.Base.Utils.Helper;
using Brireria.Base.Utils.Models.Enum;
using Brireria.UI.Common.Enum;
using Brireria.UI.Common.View;
using Brireria.UI.Common.ViewModel;
using Brireria.UI.Program.DataAccess;
using Brireria.UI.Program.Models;

namespace Brireria.UI.Program.ViewModel.BottomTab
{
    /// <summary>
    /// 表格页签：媒体库中的表格文件，可拖到画布；右键编辑（用系统默认程序打开）、重命名、删除
    /// </summary>
    public class TableWidgetListControlViewModel : AbsTabWidgetListControlViewModel
    {
        private static readonly List<MediaStoreType> TableTypes = new()
        {
            MediaStoreType.EXCEL,
            MediaStoreType.Table,
        };

        private ObservableCollection<DragWidgetItem<WidgetMediaStore>> _tableItems = new();
        private ICommand _editMediaCommand;
        private ICommand _renameMediaCommand;
        private ICommand _deleteMediaCommand;

        /// <summary>表格列表</summary>
        public ObservableCollection<DragWidgetItem<WidgetMediaStore>> TableItems
        {
            get => _tableItems;
            set => SetProperty(ref _tableItems, value);
        }

        /// <summary>编辑：用系统关联的程序打开表格文件</summary>
        public ICommand EditMediaCommand => _editMediaCommand ??= new DelegateCommand<object>(item =>
        {
            // Other arguments, items without data and files missing from disk are ignored without
            // a message.
            if (item is not DragWidgetItem<WidgetMediaStore> { ItemData: { } store } || !File.Exists(store.FilePath))
            {
                return;
            }

            try
            {
                // UseShellExecute lets the shell choose the program from the file type; an error
                // such as no associated program is logged.
                Process.Start(new ProcessStartInfo(store.FilePath) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                NLogHelper.LogError($"打开表格失败 path={store.FilePath}", ex);
            }
        });

        /// <summary>重命名：输入框确认后改媒体库中的显示名称</summary>
        public ICommand RenameMediaCommand => _renameMediaCommand ??= new DelegateCommand<object>(item =>
        {
            if (item is not DragWidgetItem<WidgetMediaStore> { ItemData: { } store })
            {
                return;
            }

            // Owned by the main window, so the prompt stays above it.
            var promptBox = new GeneralPromptBox { Owner = Application.Current.MainWindow };
            // No prompt appears if its DataContext isn't the expected view model.
            if (promptBox.DataContext is not GeneralPromptBoxViewModel viewModel)
            {
                return;
            }

            viewModel.Title = ResourceDictionaryManager.GetResource("Device_Rename");
            viewModel.TextBoxText = store.FileName;
            viewModel.CallBack = result =>
            {
                // Cancel, or a blank name, leaves the record unchanged.
                if (result != GeneralPromptBoxResultType.Positive || string.IsNullOrWhiteSpace(viewModel.TextBoxText))
                {
                    return;
                }

                var oldName = store.FileName;
                // The name is trimmed; for example, "  Sales " is stored as "Sales".
                store.FileName = viewModel.TextBoxText.Trim();
                // The object is changed before saving, so a failed save puts the old name back and
                // the list doesn't show an unsaved name.
                if (!MediaStoreDB.Instance.ModifyMediaStore(store))
                {
                    store.FileName = oldName;
                    ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Common_RenameFailed"), ResultType.Failed);
                    return;
                }

                // Reloads from the table so the list shows the new name.
                OnRefreshList();
            };
            promptBox.ShowDialog();
        });

        /// <summary>删除：确认后从媒体库删除</summary>
        public ICommand DeleteMediaCommand => _deleteMediaCommand ??= new DelegateCommand<object>(item => ConfirmDeleteStore(item, TableItems));

        /// <summary>从媒体库表重新加载表格</summary>
        public override void OnRefreshList()
        {
            // Keeps the current list when LoadStores reports a failure with null.
            TableItems = LoadStores(TableTypes) ?? TableItems;
        }
    }
}
