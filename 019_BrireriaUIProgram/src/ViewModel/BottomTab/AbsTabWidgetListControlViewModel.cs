/*
 * Base class for the bottom tab list view models. Subclasses supply list refresh and, optionally,
 * file import. Two shared static helpers work against the media store table: LoadStores turns
 * table rows of the given types into draggable media items. ConfirmDeleteStore asks the user, then
 * removes one item from both the table and the collection passed in.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Brireria.Base.Log;
using Brireria.Base.Uitls.Models;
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
    /// 底部组件/素材页签的公共基类：页签切换时刷新列表；媒体库页签可导入文件
    /// </summary>
    public abstract class AbsTabWidgetListControlViewModel : ViewModelBase
    {
        /// <summary>刷新列表</summary>
        public abstract void OnRefreshList();

        /// <summary>
        /// 导入一个本地文件，返回其素材项；不支持导入的页签返回 null
        /// </summary>
        public virtual WidgetMediaStore ImportFile(string path)
        {
            // Tabs that don't override this report that nothing was imported.
            return null;
        }

        /// <summary>
        /// 删除素材项：参数为右键的列表项，确认后从媒体库删除，并从 items 移除
        /// </summary>
        protected static void ConfirmDeleteStore(object item, ObservableCollection<DragWidgetItem<WidgetMediaStore>> items)
        {
            // Any other argument, including null, is ignored without a message.
            if (item is not DragWidgetItem<WidgetMediaStore> storeItem)
            {
                return;
            }

            var dialog = new DialogWindow(true);
            // If the dialog's DataContext isn't the expected view model, no prompt appears and
            // nothing is deleted.
            if (dialog.DataContext is not DialogBoxViewModel vm)
            {
                return;
            }

            vm.SetDialogType(DialogType.YesNoType);
            vm.Content = string.Format(ResourceDictionaryManager.GetResource("Program_DeleteTip1"), storeItem.ItemData.FileName);
            vm.ConfirmCallback = () =>
            {
                // The item leaves the collection only after the table delete succeeds; a failed
                // delete keeps it listed and shows no result box.
                if (!MediaStoreDB.Instance.DeleteMediaStore(storeItem.ItemData))
                {
                    NLogHelper.LogError($"素材删除失败 uuid={storeItem.ItemData.GuidStr}");
                    return;
                }

                items.Remove(storeItem);
                ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Common_DeleteSuccess"), ResultType.Success);
            };
            // Modal: the callback runs, if at all, before this call returns.
            dialog.ShowDialog();
        }

        /// <summary>
        /// 从媒体库表加载这些类型的素材项；加载失败返回 null
        /// </summary>
        protected static ObservableCollection<DragWidgetItem<WidgetMediaStore>> LoadStores(List<MediaStoreType> types)
        {
            var stores = MediaStoreDB.Instance.QueryMediaStoreListsByType(types);
            // Null means the query failed, which differs from an empty result; an empty result
            // gives an empty collection.
            if (stores == null)
            {
                NLogHelper.LogError($"素材列表加载失败 types={string.Join(",", types)}");
                return null;
            }

            // Null rows are skipped, and each item is tagged with the Media tab type.
            return new ObservableCollection<DragWidgetItem<WidgetMediaStore>>(
                stores.Where(x => x != null).Select(x => new DragWidgetItem<WidgetMediaStore>(WidgetTabType.Media, x)));
        }
    }
}
