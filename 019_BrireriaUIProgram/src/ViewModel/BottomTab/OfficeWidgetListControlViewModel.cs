/*
 * Document tab of the bottom panel. It loads Word, PPT and PDF entries from the media store table
 * through the base class and deletes one after confirmation.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows.Input;
using Microsoft.Practices.Composite.Presentation.Commands;
using Brireria.Base.Utils.Models.Enum;
using Brireria.UI.Program.Models;

namespace Brireria.UI.Program.ViewModel.BottomTab
{
    /// <summary>
    /// 文档页签：媒体库中的 Word、PPT、PDF 文档，可拖到画布，右键删除
    /// </summary>
    public class OfficeWidgetListControlViewModel : AbsTabWidgetListControlViewModel
    {
        /// <summary>
        /// Excel is not listed here; the table tab loads Excel files instead.
        /// </summary>
        private static readonly List<MediaStoreType> OfficeTypes = new()
        {
            MediaStoreType.WORD,
            MediaStoreType.PPT,
            MediaStoreType.PDF,
        };

        private ObservableCollection<DragWidgetItem<WidgetMediaStore>> _officeItems = new();
        private ICommand _deleteOfficeItemCommand;

        /// <summary>文档列表</summary>
        public ObservableCollection<DragWidgetItem<WidgetMediaStore>> OfficeItems
        {
            get => _officeItems;
            set => SetProperty(ref _officeItems, value);
        }

        /// <summary>删除文档：参数为右键的列表项，确认后从媒体库删除</summary>
        public ICommand DeleteOfficeItemCommand => _deleteOfficeItemCommand ??= new DelegateCommand<object>(item => ConfirmDeleteStore(item, OfficeItems));

        /// <summary>从媒体库表重新加载文档</summary>
        public override void OnRefreshList()
        {
            // If loading fails, LoadStores returns null and the current list is kept instead of
            // being cleared.
            OfficeItems = LoadStores(OfficeTypes) ?? OfficeItems;
        }
    }
}
