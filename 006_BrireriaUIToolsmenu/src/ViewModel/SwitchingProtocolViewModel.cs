/*
 * Lets the user read back and change the protocol setting of the device selected in the tree. A
 * device arrives through tree selection or ApplySelectedDevice and is pushed into the
 * PlayControlService and PartialUpdateService singletons. On load, the current protocol is read
 * back and stored in both Level and LevelBack. Confirm is enabled only when Level differs from
 * that read-back value and, for the option whose value is _batchSize, only once a .pfx and a .cfg
 * file are picked. Confirming either sends the protocol at once or first uploads both files in
 * order, with IsBusy and a generation counter shutting out stale callbacks.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using brireria.Core.Device.Model.Device;
using Brireria.UI.Common;
using Brireria.UI.Common.View;
using Brireria.UI.Common.Enum;
using Brireria.Base.Utils.Helper;
using Microsoft.Practices.Composite.Presentation.Commands;
using Brireria.Bll;
using Brireria.Core.Device.Model;
using Brireria.Base.Log;
using System.Windows.Input;
using Brireria.UI.Common.ViewModel;
using Brireria.Bll.Device.Control;
using Brireria.Bll.Model.Device;
using brireria.Core.Device.Model.Protocol;
using Brireria.Bll.JTTraffic;
using Brireria.Core.Device.Model.JTTraffic;

namespace Brireria.UI.Toolsmenu.ViewModel
{

    public class SwitchingProtocolViewModel : UiDeviceSelectedViewModel
    {
        /// <summary>
        /// This is not used as a count: it is the Svalue of the last protocol option, and other
        /// code checks for that option by comparing Level.Svalue with its string form "71".
        /// </summary>
        const int _batchSize = 71;
        private DeviceModel _currentDeviceModel;
        public DeviceModel CurrentDeviceModel
        {
            get => _currentDeviceModel;
            set => SetProperty(ref _currentDeviceModel, value);
        }

        /// <summary>
        /// Only device nodes rebind the services; selecting any other tree node just logs and
        /// leaves CurrentDeviceModel as it was.
        /// </summary>
        protected override void OnTreeItemSelectChanged(TreeItemModel model)
        {
            if (model is TreeDeviceItemModel treeDeviceItem )
            {
                NLogHelper.LogDebug("设备切换为" + treeDeviceItem.Name);
                BindDeviceServices(treeDeviceItem.DeviceModel);
            }
            else
            {
                NLogHelper.LogDebug("非设备不处理");
            }
        }

        /// <summary>
        /// A null device is ignored, so the previous binding stays in place.
        /// </summary>
        public void ApplySelectedDevice(DeviceModel device)
        {
            if (device == null)
            {
                return;
            }
            BindDeviceServices(device);
        }

        /// <summary>
        /// Both services are process-wide singletons, so this also redirects any other caller of
        /// them to this device.
        /// </summary>
        private void BindDeviceServices(DeviceModel device)
        {
            CurrentDeviceModel = device;
            PlayControlService.Instance.SetDeviceModel(device);
            PartialUpdateService.Instance.SetDeviceModel(device);
        }

        /// <summary>
        /// Rebinds both singletons just before a read, because another view may have pointed them
        /// at a different device since this one was selected. Returns false without touching them
        /// when no device is bound.
        /// </summary>
        private bool EnsureDeviceBoundBeforeRead()
        {
            if (CurrentDeviceModel == null)
            {
                return false;
            }
            PartialUpdateService.Instance.SetDeviceModel(CurrentDeviceModel);
            PlayControlService.Instance.SetDeviceModel(CurrentDeviceModel);
            return true;
        }

        /// <summary>
        /// Commands are created before the list is built. GetSysLogLevel writes the _level field
        /// directly, so no Level change handling runs during construction.
        /// </summary>
        public SwitchingProtocolViewModel(): base(false)
        {
            Loaded = new DelegateCommand<object>(OnLoad,arg => true);
            ConfirmCmd = new DelegateCommand<object>(OnConfirm,_ => CanConfirm);
            CancelCmd = new DelegateCommand<object>(OnCancel,_ => !IsBusy);
            _levelList = new ObservableCollection<MemberValue>(GetSysLogLevel());
        }

        /// <summary>
        /// Builds six options with Svalue "1", "2", "4", "8", "16" and "71", and each call creates
        /// new instances. As a side effect it resets _level to the "1" option without raising a
        /// change notification.
        /// </summary>
        public ObservableCollection<MemberValue> GetSysLogLevel()
        {
            var levelList = new ObservableCollection<MemberValue>();
            levelList.Add(new MemberValue(){Member =Brireria.Base.Utils.Helper.ResourceDictionaryManager.GetResource("Debugging_Nova"), Svalue = "1" });
            levelList.Add(new MemberValue() { Member =Brireria.Base.Utils.Helper.ResourceDictionaryManager.GetResource("Debugging_SanSi"), Svalue = "2" });
            levelList.Add(new MemberValue() { Member =Brireria.Base.Utils.Helper.ResourceDictionaryManager.GetResource("Debugging_HaiXin"), Svalue = "4" });
            levelList.Add(new MemberValue() { Member =Brireria.Base.Utils.Helper.ResourceDictionaryManager.GetResource("Debugging_LanNing"), Svalue = "8" });
            levelList.Add(new MemberValue() { Member =Brireria.Base.Utils.Helper.ResourceDictionaryManager.GetResource("Debugging_DianKe"), Svalue = "16" });
            levelList.Add(new MemberValue() { Member =Brireria.Base.Utils.Helper.ResourceDictionaryManager.GetResource("Debugging_XinGuoBiao"), Svalue = _batchSize.ToString() });
            _level = levelList.FirstOrDefault(t => t.Svalue == "1");
            return levelList;
        }

        #region Property

        private int _batchCount = 0;
        /// <summary>
        /// Paths picked in the file dialog. The setter also rebuilds SelectedFilePathText, joining
        /// with ", " (for example "a.pfx, b.cfg"). Assigning null throws from string.Join.
        /// </summary>
        public string _sn;
        private string[] _selectedFilePath = new string[0];
        public string[] SelectedFilePath
        {
            get { return _selectedFilePath; }
            set
            {
                SetProperty(ref _selectedFilePath, value); SelectedFilePathText = string.Join(", ", value);
            }
        }

        private string _selectedFilePathText = string.Empty;
        public string SelectedFilePathText
        {
            get { return _selectedFilePathText; }
            set
            {
                SetProperty(ref _selectedFilePathText, value);

            }
        }
        private Window _win;
        /// <summary>
        /// Incremented by BeginOperation. Callbacks capture the value they started with, and once
        /// it no longer matches, their results are ignored.
        /// </summary>
        private int _operationGeneration;
        private bool _isBusy;
        private string _basePath;
        private ObservableCollection<MemberValue> _levelList;
        public ICommand ConfirmCmd { get; set; }
        public ICommand CancelCmd { get; set; }
        public ICommand Loaded { get; set; }

        /// <summary>
        /// Starts as a fresh instance that is not in LevelList, so LevelBack never equals any list
        /// item by reference until GetSetting has run.
        /// </summary>
        private MemberValue _level = new MemberValue();
        private MemberValue _levelBack = new MemberValue();
        private bool isBtnEnabled;

        /// <summary>
        /// Drives ConfirmCmd's CanExecute and is re-raised from OnPropertyChanged whenever IsBusy
        /// or IsbtnEnabled changes.
        /// </summary>
        public bool CanConfirm => IsbtnEnabled && !IsBusy;

        public bool IsBusy
        {
            get => _isBusy;
            set => SetProperty(ref _isBusy, value);
        }

        /// <summary>
        /// Reports whether the device's running-log config has sysLog set. It returns false when
        /// SFConfig, ZipRunningLog or sysLog is null, and otherwise the sysLog value.
        /// </summary>
        private bool IsSupport(DeviceModel screenProtoModel)
        {
            bool isSupported = false;
            bool isEmpty = screenProtoModel.SFConfig == null;
            if (isEmpty || screenProtoModel.SFConfig.ConfigInfo.ZipRunningLog == null)
            {
                isSupported = false;
            }
            else if (screenProtoModel.SFConfig.ConfigInfo.ZipRunningLog.sysLog != null)
            {
                isSupported = (bool)screenProtoModel.SFConfig.ConfigInfo.ZipRunningLog.sysLog;
            }
            return isSupported;
        }

        public void OnConfirm(object obj)
        {
            // Both checks are repeated here because the command can be executed directly, without
            // the bound button honouring CanExecute.
            if (IsBusy || !CanConfirm)
            {
                return;
            }
            if (CheckUserInput())
            {
                SetSetting();
            }
        }
        /// <summary>
        /// Cancelling is refused while an operation is running, so the dialog stays open until
        /// IsBusy is cleared.
        /// </summary>
        public void OnCancel(object obj)
        {
            if (IsBusy)
            {
                return;
            }
            CloseWindowInternal(obj);
        }

        /// <summary>
        /// Prefers the window passed in, such as the command parameter. It falls back to the window
        /// captured in OnLoad and does nothing if neither exists.
        /// </summary>
        private void CloseWindowInternal(object obj)
        {
            if (obj is Window window)
            {
                window.Close();
            }
            else if (_win != null)
            {
                _win.Close();
            }
        }
        /// <summary>
        /// Keeps the window so that later code paths without a parameter can close it.
        /// </summary>
        public void OnLoad(object obj)
        {
            if (obj is Window window)
            {
                _win = window;
            }
            // Without a bound device the read-back is skipped and Confirm stays disabled for the
            // life of this dialog.
            if (!EnsureDeviceBoundBeforeRead())
            {
                NLogHelper.LogError("切换协议回读跳过：当前未绑定设备，避免使用 PartialUpdateService 残留设备");
                IsbtnEnabled = false;
                return;
            }
            GetSetting();
        }

        /// <summary>
        /// Returns true unconditionally, so OnConfirm always continues to SetSetting.
        /// </summary>
        private bool CheckUserInput()
        {
            return true;
        }

        /// <summary>
        /// Each call sets IsBusy and returns a new number: the first call returns 1, the next
        /// returns 2, and callbacks still holding 1 become inactive.
        /// </summary>
        private int BeginOperation()
        {
            IsBusy = true;
            return ++_operationGeneration;
        }

        /// <summary>
        /// A stale generation cannot clear IsBusy. If operation 2 has started, EndOperation(1)
        /// returns without changing anything.
        /// </summary>
        private void EndOperation(int operationGeneration)
        {
            if (operationGeneration != _operationGeneration)
            {
                return;
            }
            IsBusy = false;
        }

        /// <summary>
        /// A callback is acted on only if its generation is the latest one and the operation is
        /// still marked busy.
        /// </summary>
        private bool IsOperationActive(int operationGeneration)
        {
            return operationGeneration == _operationGeneration && IsBusy;
        }


        /// <summary>
        /// The callback matches the returned Protocol against each option's Svalue; for example, 4
        /// selects the "4" option. If there is no match, no data or a failure, the first option is
        /// used. LevelBack is assigned before Level, so the Level change handler already sees them
        /// equal and disables Confirm.
        /// </summary>
        private void GetSetting()
        {
            PartialUpdateService.Instance.GetSwitchingProtocol(result => {
                if (result!=null && result.IsSuccess)
                {
                    var recvData = result.Data;
                    if (recvData != null)
                    {
                        var levelBack = LevelList.FirstOrDefault(t => t.Svalue == recvData.Protocol.ToString());
                        if (levelBack != null)
                        {
                            Level = LevelBack = levelBack; 
                        }
                        else
                        {
                            Level = LevelBack = LevelList.FirstOrDefault();
                        }
                        NLogHelper.LogDebug("获取协议切换成功");
                        return;
                    }
                }
                NLogHelper.LogDebug("获取协议切换失败");
                Level = LevelBack = LevelList?.FirstOrDefault();
            });
        }
       
        private void SetSetting()
        {
            // Choosing the "71" option requires exactly two selected paths, one ending in .pfx and
            // one in .cfg, in either order. Any other selection falls through to the failure
            // message below without starting an operation.
            if (Level.Svalue.ToString() == _batchSize.ToString())
            {
                if (SelectedFilePath.Length == 2)
                {
                    if ((SelectedFilePath[0].EndsWith(".pfx") && SelectedFilePath[1].EndsWith(".cfg")) || (SelectedFilePath[1].EndsWith(".pfx") && SelectedFilePath[0].EndsWith(".cfg")))
                    {
                        string pfxPath = SelectedFilePath[0];
                        string cfgPath = SelectedFilePath[1];
                        // Sorts the pair into pfxPath and cfgPath whichever order the dialog
                        // returned them in.
                        if (SelectedFilePath[0].EndsWith(".pfx") && SelectedFilePath[1].EndsWith(".cfg"))
                        {
                            pfxPath = SelectedFilePath[0];
                            cfgPath = SelectedFilePath[1];
                        }
                        else
                        {
                            pfxPath = SelectedFilePath[1];
                            cfgPath = SelectedFilePath[0];
                        }
                        //切换国标的时候需要两个文件
                        int operationGeneration = BeginOperation();
                        // Uploads the .pfx first, then the .cfg from inside its callback, and
                        // sends the protocol only after both succeed. A failure at either step
                        // ends the operation and shows the select-file failure message.
                        PlayControlService.Instance.SetFile(pfxPath, "sdcard/nova/viplex_terminal/ca/sm2.server1.both.pfx",(result)=>{
                            if (!IsOperationActive(operationGeneration))
                            {
                                return;
                            }
                            if (result != null && result.IsSuccess)
                            {
                                NLogHelper.LogDebug("上传文件成功:"+pfxPath);
                                PlayControlService.Instance.SetFile(cfgPath,"sdcard/nova/viplex_terminal/config/GB2312.cfg",(a)=>{
                                    if (!IsOperationActive(operationGeneration))
                                    {
                                        return;
                                    }
                                    if (a != null && a.IsSuccess)
                                    {
                                        NLogHelper.LogDebug("上传文件成功:"+cfgPath);
                                        send(operationGeneration);
                                    }
                                    else
                                    {
                                        NLogHelper.LogError("上传文件失败:" + cfgPath);
                                        EndOperation(operationGeneration);
                                        ResultBox.Instance.ShowResult(Brireria.Base.Utils.Helper.ResourceDictionaryManager.GetResource("Debugging_SelectFile"), ResultType.Fail);
                                    }
                                });
                            }
                            else
                            {
                                NLogHelper.LogError("上传文件失败:" + pfxPath);
                                EndOperation(operationGeneration);
                                ResultBox.Instance.ShowResult(Brireria.Base.Utils.Helper.ResourceDictionaryManager.GetResource("Debugging_SelectFile"), ResultType.Fail);
                            }
                        });
                        //关闭界面
                        CloseWindowInternal(_win);
                        // The window is closed as soon as the upload starts, without waiting for
                        // the callbacks, which finish and report through ResultBox on their own.
                        return;
                    }
                }
               ResultBox.Instance.ShowResult(Brireria.Base.Utils.Helper.ResourceDictionaryManager.GetResource("Debugging_SelectFile"), ResultType.Fail);
            }
            else
            {
                // Every other option sends immediately under a new operation.
                send(BeginOperation());
            }
        }
        //发送
        private void send(int operationGeneration)
        {
            var switchingProtocol = new SwitchingProtocol();
            // int.Parse relies on Svalue being one of the numeric strings set in GetSysLogLevel.
            switchingProtocol.Protocol = int.Parse(Level.Svalue);
            NLogHelper.LogDebug("设置协议切换开始:" + switchingProtocol.Protocol);
            PartialUpdateService.Instance.SetSwitchingProtocol(switchingProtocol, result =>
            {
                if (!IsOperationActive(operationGeneration))
                {
                    return;
                }

                // Only the failure branch calls EndOperation, so IsBusy stays set after a
                // successful send.
                if (result != null && result.IsSuccess)
                {
                    NLogHelper.LogDebug("设置协议切换成功:");
                    ResultBox.Instance.ShowResult(Brireria.Base.Utils.Helper.ResourceDictionaryManager.GetResource("Debug_SetSuccessTip"), ResultType.Success);
                }
                else
                {
                    EndOperation(operationGeneration);
                    ResultBox.Instance.ShowResult(Brireria.Base.Utils.Helper.ResourceDictionaryManager.GetResource("Debug_SetFailedTip"), ResultType.Fail);
                }
            });
            // Closes right after issuing the request, so the result appears in ResultBox rather
            // than in this dialog.
            CloseWindowInternal(_win);
        }

        public ICommand SelectedFileCommand
        {
            // Returns a new command on every read, and its CanExecute depends only on IsBusy.
            get { return new DelegateCommand<object>(SelectedFile,arg=>!IsBusy); }
        }

        private void SelectedFile(object obj)
        {
            if (IsBusy)
            {
                return;
            }

            var dialog = new Microsoft.Win32.OpenFileDialog()
            {
                Filter = "PFX Files (*.pfx,*.cfg)|*.pfx;*.cfg",
                Title = Brireria.Base.Utils.Helper.ResourceDictionaryManager.GetResource("Debugging_SelectFile"),
                Multiselect = true
            };
            //显示文件选择对话框
            bool? result = dialog.ShowDialog();
            //如果用户点击了OK按钮，那么获取选中的文件路径
            if (result == true)
            {
                // A selection is accepted only if it has exactly two files, one ending in .pfx and
                // one in .cfg, in either order. EndsWith here is case-sensitive, so ".PFX" does
                // not match.
                if (dialog.FileNames.Length == 2 )
                {
                    if ((dialog.FileNames[0].EndsWith(".pfx")&&dialog.FileNames[1].EndsWith(".cfg")) || dialog.FileNames[1].EndsWith(".pfx")&&dialog.FileNames[0].EndsWith(".cfg"))
                    {
                        // A valid pair enables Confirm whichever Level is currently chosen.
                        SelectedFilePath = dialog.FileNames;
                        IsbtnEnabled = true;
                        return;
                    }
                }
               
                    // Any other selection clears the stored paths and disables Confirm. A
                    // cancelled dialog skips this and keeps the earlier selection.
                    SelectedFilePath = new string[0];
                    IsbtnEnabled = false;
                    ResultBox.Instance.ShowResult(Brireria.Base.Utils.Helper.ResourceDictionaryManager.GetResource("Debugging_SelectFile"), ResultType.Fail);
            }
        }

        public string BasePath
        {
            get => _basePath;
            set => SetProperty(ref _basePath, value);
        }

        public ObservableCollection<MemberValue> LevelList
        {
            get { return _levelList; }
            set => SetProperty(ref _levelList, value);
        }
        public MemberValue Level
        {
            get => _level;
            set => SetProperty(ref _level, value);
        }

        public MemberValue LevelBack
        {
            get => _levelBack;
            set => SetProperty(ref _levelBack, value);
        }
        public bool IsbtnEnabled
        {
            get => isBtnEnabled;
            set => SetProperty(ref isBtnEnabled, value);
        }

        /// <summary>
        /// Changes to IsBusy or IsbtnEnabled re-raise CanConfirm and refresh both commands so the
        /// buttons follow them.
        /// </summary>
        protected override void OnPropertyChanged(System.ComponentModel.PropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            if (e.PropertyName == nameof(IsBusy) || e.PropertyName == nameof(IsbtnEnabled))
            {
                RaisePropertyChanged(nameof(CanConfirm));
                (ConfirmCmd as DelegateCommand<object>)?.RaiseCanExecuteChanged();
                (CancelCmd as DelegateCommand<object>)?.RaiseCanExecuteChanged();
            }

            // While busy, Level changes do not alter IsbtnEnabled.
            if (e.PropertyName == "Level")
            {
                if (IsBusy)
                {
                    return;
                }
                //当LevelBack中的值与Level中的值不同时时，将IsbtnEnabled设置为true，否则设置为false
                if (!ReferenceEquals(LevelBack, Level))
                {
                    // If Level differs from LevelBack by reference, Confirm is enabled for
                    // ordinary options. For the "71" option it is enabled only when a valid
                    // .pfx/.cfg pair is already selected.
                    if (Level.Svalue.ToString() == _batchSize.ToString())
                    {
                        //国标必须选择
                        if (SelectedFilePath.Length == 2)
                        {
                            if ((SelectedFilePath[0].EndsWith(".pfx") && SelectedFilePath[1].EndsWith(".cfg")) || (SelectedFilePath[1].EndsWith(".pfx") && SelectedFilePath[0].EndsWith(".cfg")))
                            {
                                IsbtnEnabled = true;
                                return;
                            }
                        }
                        IsbtnEnabled = false;
                                           
                    }
                    else
                    {
                        IsbtnEnabled = true;
                    }
                }
                else
                {
                    // Re-choosing the read-back option disables Confirm, because there would be
                    // nothing to change.
                    IsbtnEnabled = false;
                }
            }
        }

        #endregion


    }
}
