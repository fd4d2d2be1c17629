/*
 * Observable option group: setting Key goes through SetProperty so bound views refresh.
 */
using System.Collections.ObjectModel;
using Brireria.Base.Uitls.Models;

namespace Brireria.Core.Program.Models.JsonModel
{
    /// <summary>
    /// 选项分组：Key 为分组名（取自组内各项的 Type），Items 为组内选项
    /// </summary>
    public class GroupData : ViewModelBase
    {
        private string _key;

        public string Key { get => _key; set => SetProperty(ref _key, value); }

        public ObservableCollection<MemberValue> Items { get; set; }

        /// <summary>
        /// 组内各项的 Type 按语言刷新后，分组名随之刷新
        /// </summary>
        public static void UpdateKey(List<GroupData> list)
        {
            foreach (var group in list)
            {
                // Takes the first item's Type. A group whose Items is null or empty, or whose
                // first item has a null Type, keeps its previous key.
                group.Key = group.Items?.FirstOrDefault()?.Type ?? group.Key;
            }
        }
    }
}
