/*
 * Turns the shared local program list into the JT list. It marks itself as JT, sends the
 * right-click "edit program number" action to a prompt box, and writes the accepted number to the
 * stored JT record. The prompt validates the text through JtProgramIdRule on every check and again
 * on OK. Only a successful update of the stored record changes the number shown in the list. When
 * the edited program is the selected one, SelectJtProgramIdChangeAction passes the new number on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using BLL.Program;
using Brireria.Base.Log;
using Brireria.Base.Utils.Helper;
using Brireria.Base.Utils.Models;
using Brireria.Bll.Model.Device;
using Brireria.Core.Program.Model.Data;
using Brireria.Core.Program.Models;
using Brireria.UI.Common.Enum;
using Brireria.UI.Common.View;
using Brireria.UI.Common.ViewModel;
using Brireria.UI.Program.Models;

namespace Brireria.UI.Program.ViewModel.LeftProgramList
{
    /// <summary>
    /// 交通（JT）节目列表：节目带下发到设备的节目号，右键可修改
    /// </summary>
    public class LocalJTProgramListUCViewModel : LocalProgramListUCViewModel
    {
        public LocalJTProgramListUCViewModel()
        {
            IsJT = true;
            // Only EDIT_JTPROGRAMID is handled; any other menu type reaching this handler does
            // nothing, and the name argument is not used.
            RightButtonPlayListAction = (uuid, type, name) =>
            {
                if (type == ProgramModel.EDIT_JTPROGRAMID)
                {
                    EditJtProgramId(uuid);
                }
            };
        }

        /// <summary>
        /// 选中节目的节目号修改后通知编辑区
        /// </summary>
        public Action<int>? SelectJtProgramIdChangeAction { get; set; }

        protected override List<PlayListData> GetPlayListMetaFromDB(ProgramType programType)
        {
            return NormalSingleton<PlayListService>.Instance.GetPlayListMetaListByProgramType(programType);
        }

        public override void OnLoaded(TreeDeviceItemModel deviceItemModel)
        {
            base.OnLoaded(deviceItemModel);
            EnsurePlayListRefreshSubscription();
        }

        private void EditJtProgramId(string uuid)
        {
            // A missing list or an unknown Uuid ends silently, without opening the prompt.
            var programModel = PlayLists?.FirstOrDefault(x => x.Uuid == uuid);
            if (programModel == null)
            {
                return;
            }

            // The main window becomes the owner, so ShowDialog is modal over it.
            var promptBox = new GeneralPromptBox
            {
                Owner = Application.Current.MainWindow,
            };
            // If DataContext is some other type, the box is still shown, but with no title, text,
            // validation or callback set.
            if (promptBox.DataContext is GeneralPromptBoxViewModel vm)
            {
                // One result object is reused for every validation call; only its pass flag
                // changes.
                var verificationResult = new CustomVerificationResult
                {
                    ReminderInformation = ResourceDictionaryManager.GetResource("Program_JtProgramIdTip"),
                };
                vm.Title = ResourceDictionaryManager.GetResource("Program_EditJtProgramId");
                vm.TextBoxText = programModel.JTProgramId.ToString();
                vm.TextBoxCustomVerification = text =>
                {
                    verificationResult.IsVerificationPassed = JtProgramIdRule.TryParse(text, out _);
                    return verificationResult;
                };
                vm.CallBack = result =>
                {
                    // The text is parsed again instead of trusting the validator, so OK with text
                    // such as "0" saves nothing, while "12" saves 12.
                    if (result == GeneralPromptBoxResultType.OK && JtProgramIdRule.TryParse(vm.TextBoxText, out var id))
                    {
                        SaveJtProgramId(programModel, id);
                    }
                };
            }
            promptBox.ShowDialog();
        }

        private void SaveJtProgramId(ProgramModel programModel, int jtProgramId)
        {
            // Only records stored as JtPlayListData carry the number; any other record returns
            // with no save and no message.
            if (NormalSingleton<PlayListService>.Instance.GetPlayListDataByUuid(programModel.Uuid) is not JtPlayListData jtData)
            {
                return;
            }

            jtData.JTProgramId = jtProgramId;
            // On failure the list row keeps its old number, because programModel is changed only
            // after a successful update.
            if (!NormalSingleton<PlayListService>.Instance.UpdatePlayList(jtData))
            {
                NLogHelper.LogError($"修改节目号失败 uuid={programModel.Uuid}");
                // The failure and success texts come from the rename resource keys.
                ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Device_RenameFailed"), ResultType.Failed);
                return;
            }

            programModel.JTProgramId = jtProgramId;
            // 编辑区打开的是该节目时同步其节目号
            if (SelectedProgram?.Uuid == programModel.Uuid)
            {
                SelectJtProgramIdChangeAction?.Invoke(jtProgramId);
            }
            ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Device_RenameSuccess"), ResultType.Success);
        }
    }
}
