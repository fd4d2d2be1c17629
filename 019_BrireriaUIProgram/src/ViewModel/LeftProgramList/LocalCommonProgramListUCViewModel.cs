/*
 * Fills the ordinary program list with rows from the play list service, selected by program type.
 * On load it also ensures the subscription that refreshes the list after device imports.
 */
using System.Collections.Generic;
using BLL.Program;
using Brireria.Base.Utils.Models;
using Brireria.Bll.Model.Device;
using Brireria.Core.Program.Model.Data;

namespace Brireria.UI.Program.ViewModel.LeftProgramList
{
    /// <summary>
    /// 普通节目列表（非交通设备）
    /// </summary>
    public class LocalCommonProgramListUCViewModel : LocalProgramListUCViewModel
    {
        protected override List<PlayListData> GetPlayListMetaFromDB(ProgramType programType)
        {
            return NormalSingleton<PlayListService>.Instance.GetPlayListMetaListByProgramType(programType);
        }

        public override void OnLoaded(TreeDeviceItemModel deviceItemModel)
        {
            // Base loading runs first, then the refresh subscription is ensured.
            base.OnLoaded(deviceItemModel);
            // 从设备导入的节目完成后刷新列表
            EnsurePlayListRefreshSubscription();
        }
    }
}
