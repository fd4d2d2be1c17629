/*
 * Lists the programs stored on one device and turns a chosen one into a local program import.
 * LoadPrograms asks the device program manager for the list and fills Programs inside a UI
 * dispatcher call from its callback. ImportProgram first saves a waiting local record, then queues
 * an import task bound to that record's Uuid. It then reports the new program through
 * CreateNewProgramAction and closes via CloseAction. If the record cannot be saved, nothing is
 * queued and a failure message is shown instead.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows.Input;
using Microsoft.Practices.Composite.Presentation.Commands;
using BLL.Program;
using brireria.Core.Device.Model.Device;
using Brireria.Base.Log;
using Brireria.Base.Threading;
using Brireria.Base.Uitls.Models;
using Brireria.Base.Utils.Helper;
using Brireria.Base.Utils.Models;
using Brireria.Core.Device.Program.Model;
using Brireria.Core.Program.Model.Data;
using Brireria.Core.ProgramImport;
using Brireria.Core.ProgramImport.Model;
using Brireria.UI.Common.Enum;
using Brireria.UI.Common.View;

namespace Brireria.UI.Program.ViewModel.LeftProgramList
{
    /// <summary>
    /// 播放盒节目窗口：列出设备上的节目，选中一个导入为本地节目（先建节目记录，再排队导入任务）
    /// </summary>
    public class DeviceProgramWindowViewModel : ViewModelBase
    {
        /// <summary>
        /// The device's Sn is used for the list request, for the record's ImportBySn, for the task,
        /// and in log lines.
        /// </summary>
        private readonly DeviceModel _deviceModel;
        private ICommand _importCommand;

        public DeviceProgramWindowViewModel(DeviceModel deviceModel)
        {
            _deviceModel = deviceModel;
        }

        /// <summary>设备上的节目</summary>
        public ObservableCollection<ProgramInfo> Programs { get; } = new();

        /// <summary>
        /// 新建导入节目后回调：本地节目 Uuid、任务状态、是否刷新列表、与设备关联的节目 Uuid
        /// </summary>
        public Action<string, int, bool, string> CreateNewProgramAction { get; set; }

        public Action CloseAction { get; set; }

        /// <summary>
        /// Created on first access and reused afterwards.
        /// </summary>
        public ICommand ImportCommand => _importCommand ??= new DelegateCommand<ProgramInfo>(ImportProgram);

        public void LoadPrograms()
        {
            NormalSingleton<DeviceProgramManager>.Instance.GetDeviceProgramList(result =>
            {
                UiDispatcherProvider.Invoke(() =>
                {
                    // Cleared before the success check, so a failed request leaves the list empty
                    // instead of showing an earlier result.
                    Programs.Clear();
                    if (!result.IsSuccess || result.Data?.programInfos == null)
                    {
                        NLogHelper.LogError($"获取设备节目列表失败 sn={_deviceModel.Sn} code={result.Code} message={result.Message}");
                        return;
                    }

                    foreach (var program in result.Data.programInfos)
                    {
                        Programs.Add(program);
                    }
                }, UiDispatchPriority.Normal);
            }, _deviceModel);
        }

        private void ImportProgram(ProgramInfo program)
        {
            // A null parameter returns without creating a record or a task.
            if (program == null)
            {
                return;
            }

            // 导入任务填充的本地节目记录，导入完成前为等待状态
            var record = new PlayListData
            {
                Uuid = Guid.NewGuid().ToString(),
                Name = program.name,
                Width = program.programBaseInfo?.width ?? 0,
                Height = program.programBaseInfo?.height ?? 0,
                ImportBySn = _deviceModel.Sn,
                ProgramId = program.id,
                ImportTaskStatus = (int)ProgramImportFromDeviceTaskStatus.Wait,
                DesktopCreatetime = DateTime.Now,
                DesktopUpdatetime = DateTime.Now,
            };
            // The record has to exist before the task is queued, because the task is built from
            // the record and its Uuid.
            if (!NormalSingleton<PlayListService>.Instance.AddPlayList(record))
            {
                NLogHelper.LogError($"导入设备节目：建节目记录失败 sn={_deviceModel.Sn} programId={program.id}");
                ShowImportFailed();
                return;
            }

            // The task gets the device Sn, the local record and its Uuid, and the device-side
            // program id.
            var task = new ProgramImportFromDeviceTask(_deviceModel.Sn, record.Uuid, record, program.id);
            // 交出去的是入队前的等待状态：AddTask 开始的任务随即改写记录的状态
            var status = record.ImportTaskStatus;
            NormalSingleton<ProgramImportFromDeviceTaskManager>.Instance.AddTask(task);
            // 设备关联记录指向本地节目，与列表中的节目 Uuid 对应
            CreateNewProgramAction?.Invoke(record.Uuid, status, true, record.Uuid);
            // Runs after the callback, so the listener learns of the new program before the window
            // closes.
            CloseAction?.Invoke();
        }

        private static void ShowImportFailed()
        {
            // Shows the localized failure text as a failed result.
            ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Program_Import_Failed_Retry"), ResultType.Failed);
        }
    }
}
