/*
 * Offers nine checkable partial-update slots numbered from 1 and reports which one is checked. A
 * static set shared by all instances records the slots reported as pushed through the message
 * center. Each new view model marks those slots when it builds its items. Items that were built
 * earlier are not updated by later messages.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Base.MessageCenter;
using Brireria.Base.Uitls.Models;
using Brireria.UI.Program.Models;

namespace Brireria.UI.Program.ViewModel.PartialUpdate
{
    /// <summary>
    /// JT 局部更新：选一个局部更新编号（1 起），节目以该编号代替节目号下发
    /// </summary>
    public class PartialUpdateViewModel : ViewModelBase
    {
        /// <summary>可选的局部更新编号个数</summary>
        private const int PartialUpdateCount = 9;

        /// <summary>
        /// 已推送成功的局部更新编号（JT 发布推送成功时发出 "PartialUpdatePushSuccess"，Data 为编号），列表中标出
        /// </summary>
        private static readonly HashSet<int> PushedSlots = new HashSet<int>();

        /// <summary>
        /// A static constructor runs once per application domain, so the subscription exists once
        /// however many instances are created.
        /// </summary>
        static PartialUpdateViewModel()
        {
            MessageCenter.Instance.Subscribe("PartialUpdatePushSuccess", (_, message) =>
            {
                // Messages whose Data is not an int are ignored. A repeated slot changes nothing,
                // because the set keeps one copy.
                if (message.Data is int slot)
                {
                    PushedSlots.Add(slot);
                }
            });
        }

        public PartialUpdateViewModel()
        {
            Items = new ObservableCollection<PartialItem>(
                Enumerable.Range(1, PartialUpdateCount).Select(i => new PartialItem { Index = i, TextInfo = i.ToString(), IShowImage = PushedSlots.Contains(i) }));
            // Slot 1 starts checked, so GetCheckedCount returns 1 unless the user picks another
            // slot.
            Items[0].IsChecked = true;
        }

        public ObservableCollection<PartialItem> Items { get; }

        /// <summary>
        /// 勾选的局部更新编号；没有勾选时为 0
        /// </summary>
        public int GetCheckedCount()
        {
            // Items are in order 1 to 9, so if several are checked the lowest number wins.
            return Items.FirstOrDefault(x => x.IsChecked)?.Index ?? 0;
        }
    }
}
