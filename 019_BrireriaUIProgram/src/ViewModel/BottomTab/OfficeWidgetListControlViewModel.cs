using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using Microsoft.Practices.Composite.Presentation.Commands;
using Brireria.Base.Log;
using Brireria.Base.Utils.Helper;
using Brireria.Base.Utils.Models.Enum;
using Brireria.UI.Common.Enum;
using Brireria.UI.Common.View;
using Brireria.UI.Device.ViewModel;
using Brireria.UI.Program.DataAccess;
using Brireria.UI.Program.Models;

namespace Brireria.UI.Program.ViewModel.BottomTab
{
    /// <summary>
    /// 文档页签：媒体库中的 Word、PPT、PDF 文档，可拖到画布，右键删除
    /// </summary>
    public class OfficeWidgetListControlViewModel : AbsTabWidgetListControlViewModel
    {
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
        public ICommand DeleteOfficeItemCommand => _deleteOfficeItemCommand ??= new DelegateCommand<object>(item =>
        {
            if (item is not DragWidgetItem<WidgetMediaStore> officeItem)
            {
                return;
            }

            var dialog = new DialogWindow(true);
            if (dialog.DataContext is not DialogBoxViewModel vm)
            {
                return;
            }

            vm.SetDialogType(DialogType.YesNoType);
            vm.Content = string.Format(ResourceDictionaryManager.GetResource("Program_DeleteTip1"), officeItem.ItemData.FileName);
            vm.ConfirmCallback = () =>
            {
                if (!MediaStoreDB.Instance.DeleteMediaStore(officeItem.ItemData))
                {
                    NLogHelper.LogError($"文档删除失败 uuid={officeItem.ItemData.GuidStr}");
                    return;
                }

                OfficeItems.Remove(officeItem);
                ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Common_DeleteSuccess"), ResultType.Success);
            };
            dialog.ShowDialog();
        });

        /// <summary>从媒体库表重新加载文档</summary>
        public override void OnRefreshList()
        {
            var stores = MediaStoreDB.Instance.QueryMediaStoreListsByType(OfficeTypes);
            if (stores == null)
            {
                NLogHelper.LogError("文档列表加载失败");
                return;
            }

            OfficeItems = new ObservableCollection<DragWidgetItem<WidgetMediaStore>>(
                stores.Where(x => x != null).Select(x => new DragWidgetItem<WidgetMediaStore>(WidgetTabType.Media, x)));
        }
    }
}
