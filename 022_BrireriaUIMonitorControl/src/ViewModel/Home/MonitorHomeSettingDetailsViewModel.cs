/*
 * Shows the detail page that a home-screen card opens and hosts one setting page inside it.
 * OnNavigatedTo reads the detail type from the navigation dictionary and builds a matching
 * AbsSettingControlViewModel, unloading any earlier one first. It wires that page to the Apply,
 * Read back and Back commands and hands the page the card's device. The setting page can then hide
 * either button through the OnUpdateParent callback. Device-selection changes after that go to the
 * shared device services and then to the page. OnNavigatedAway unloads the page and drops it.
 */
using System.Windows.Input;
using Brireria.Base.FrameRouter.ViewModel;
using Brireria.Bll.Device.Control;
using Brireria.Bll.Model.Device;
using Brireria.UI.Common.Component;
using Brireria.UI.Common.ViewModel;
using Brireria.UI.MonitorControl.ViewModel.ControlChildVM;
using Brireria.UI.MonitorControl.ViewModel.ExternalDevice;
using Brireria.UI.MonitorControl.ViewModel.UserControlViewMode;
using Microsoft.Practices.Composite.Presentation.Commands;

namespace Brireria.UI.MonitorControl.ViewModel.Home
{
    /// <summary>
    /// 卡片的详情页：按导航参数中的详情类型创建对应的设置页，显示其标题，提供回读、应用、返回；
    /// 设置页通过 MonitorHomeSettingUpdateInfo 控制按钮。没有设置页的类型只显示返回。
    /// </summary>
    public class MonitorHomeSettingDetailsViewModel : UiDeviceSelectedViewModel, IRouterViewModelLifecycle
    {
        private AbsSettingControlViewModel _settingControlViewModel;
        private string _title;
        private bool _isShowApplyBtn;
        private bool _isShowReadBackBtn;
        private bool _isLoading;

        public MonitorHomeSettingDetailsViewModel() : base(false)
        {
            // With no setting page, both commands await an already completed false task, so
            // pressing the button does nothing.
            ApplyCommand = new DelegateCommand<object>(async _ => await (SettingControlViewModel?.OnApply() ?? Task.FromResult(false)));
            ReadBackCommand = new DelegateCommand<object>(async _ => await (SettingControlViewModel?.OnReadBack() ?? Task.FromResult(false)));
            // Back only moves the home settings router back; unloading the page happens later,
            // when the router calls OnNavigatedAway.
            BackCommand = new DelegateCommand<object>(_ => RouterManager.Instance.MonitorHomeSettingRouter?.GoBack());
        }

        public ICommand ApplyCommand { get; }

        public ICommand ReadBackCommand { get; }

        public ICommand BackCommand { get; }

        public AbsSettingControlViewModel SettingControlViewModel
        {
            get => _settingControlViewModel;
            private set => SetProperty(ref _settingControlViewModel, value);
        }

        public string Title
        {
            get => _title;
            set => SetProperty(ref _title, value);
        }

        public bool IsShowApplyBtn
        {
            get => _isShowApplyBtn;
            set => SetProperty(ref _isShowApplyBtn, value);
        }

        public bool IsShowReadBackBtn
        {
            get => _isShowReadBackBtn;
            set => SetProperty(ref _isShowReadBackBtn, value);
        }

        /// <summary>
        /// 详情类型对应的设置页
        /// </summary>
        private static AbsSettingControlViewModel CreateSettingControlViewModel(MonitorHomeSettingDetailsViewType viewType)
        {
            // Each call builds a fresh instance, so a page never carries state over from an
            // earlier visit. ErrorInfo, and any value not listed, gives null, and the detail page
            // then shows only Back.
            return viewType switch
            {
                MonitorHomeSettingDetailsViewType.ScreenState => new ControlPictureViewModel(),
                MonitorHomeSettingDetailsViewType.InputSource => new InputSourceControlViewModel(),
                MonitorHomeSettingDetailsViewType.Netwoek => new NetworkControlVM { FourGVM = new FourGViewModel() },
                MonitorHomeSettingDetailsViewType.MultiScreenSplice => new MultiScreenSpliceControlViewModel(),
                // 时钟同步在外设页的 LoRa 页签，由 DisplayTab 参数打开
                MonitorHomeSettingDetailsViewType.Peripheral or MonitorHomeSettingDetailsViewType.TimeSynchronizationManager => new ExternalDeviceVM(),
                _ => null,
            };
        }

        public void OnNavigatedTo(Dictionary<string, object> parameter = null)
        {
            parameter ??= new Dictionary<string, object>();
            // The previous page is unloaded before it is replaced, so returning to the detail page
            // with a new type does not leave the old page attached.
            SettingControlViewModel?.OnUnLoad();
            // A missing ViewType key, or a value that is not a MonitorHomeSettingDetailsViewType,
            // gives no setting page. An empty dictionary gives the same result.
            SettingControlViewModel = parameter.TryGetValue(MonitorHomeSettingRouterName.ViewTypeParameter, out var viewType) && viewType is MonitorHomeSettingDetailsViewType type
                ? CreateSettingControlViewModel(type)
                : null;
            // 设置页开始时两个按钮都可用，由设置页自己关掉不支持的
            IsShowApplyBtn = SettingControlViewModel != null;
            IsShowReadBackBtn = SettingControlViewModel != null;
            if (SettingControlViewModel == null)
            {
                Title = string.Empty;
                return;
            }

            // 卡片带来的设备节点只给本页使用，不传给设置页
            var treeItem = parameter.TryGetValue(MonitorHomeSettingRouterName.TreeItemParameter, out var item) ? item as TreeItemModel : null;
            // This builds a new dictionary, so adding DisplayTab below does not change the
            // caller's parameters.
            var attachParameter = parameter.Where(x => x.Key != MonitorHomeSettingRouterName.TreeItemParameter).ToDictionary(x => x.Key, x => x.Value);
            if (viewType is MonitorHomeSettingDetailsViewType.TimeSynchronizationManager)
            {
                attachParameter["DisplayTab"] = 2;
            }

            // The update handler is registered before OnLoaded, so a page can already hide its
            // buttons while it loads.
            Title = SettingControlViewModel.GetTitle();
            SettingControlViewModel.SetOnUpdateParentHandle(OnUpdateParent);
            SettingControlViewModel.OnLoaded();
            // If the card sent no tree item, the page falls back to the device currently selected
            // in the tree.
            SetServicesDeviceModel(treeItem ?? SelectedTreeItemModel);
            SettingControlViewModel.OnAttached(treeItem ?? SelectedTreeItemModel, attachParameter);
        }

        private void OnUpdateParent(MonitorHomeSettingUpdateInfo info)
        {
            // Example: an info with IsShowApplyBtn false and IsShowReadBackBtn null hides Apply
            // and leaves Read back as it is.
            if (info == null)
            {
                return;
            }

            IsShowApplyBtn = info.IsShowApplyBtn ?? IsShowApplyBtn;
            IsShowReadBackBtn = info.IsShowReadBackBtn ?? IsShowReadBackBtn;
        }

        public override void OnLoaded()
        {
            // base.OnLoaded can re-send the current selection through OnTreeItemSelectChanged, and
            // this flag marks that re-send. The finally block clears the flag even if the base
            // call throws.
            _isLoading = true;
            try
            {
                base.OnLoaded();
            }
            finally
            {
                _isLoading = false;
            }
        }

        protected override void OnTreeItemSelectChanged(TreeItemModel model)
        {
            // 页面加载时补发的选中项若是设置页已加载的设备（OnNavigatedTo 刚按卡片的设备加载），不再加载一次
            if (_isLoading && model != null && ReferenceEquals(model, SettingControlViewModel?.CurrentTreeItemModel))
            {
                return;
            }

            SetServicesDeviceModel(model);
            SettingControlViewModel?.OnTreeItemModelChanged(model);
        }

        /// <summary>
        /// 设置页直接调用这些共用的设备服务而不指定设备（画面：亮度、色温、屏幕状态、音量、视频源；外设：电源、外接设备），
        /// 所以设备交给设置页之前先交给它们；不是设备的树项不改变它们的设备
        /// </summary>
        public static void SetServicesDeviceModel(TreeItemModel model)
        {
            // A null model also fails the type pattern, so clearing the selection leaves the
            // services on their previous device.
            if (model is not TreeDeviceItemModel device)
            {
                return;
            }

            // Some services take the whole tree item and others take only its DeviceModel.
            BrightnessService.Instance.SetDeviceModel(device.DeviceModel);
            ColorTemperatureService.Instance.SetDeviceModel(device.DeviceModel);
            ScreenStatusService.Instance.SetDeviceModel(device);
            VideoSourceService.Instance.SetDeviceModel(device);
            PlayControlService.Instance.SetDeviceModel(device.DeviceModel);
            PowerService.Instance.SetDeviceModel(device.DeviceModel);
            ExternalDeviceService.Instance.SetDeviceModel(device.DeviceModel);
        }

        public void OnPageShow()
        {
        }

        public void OnPageHide()
        {
        }

        public bool CanNavigatedAway() => true;

        public void OnNavigatedAway()
        {
            // The page is set to null after unloading, so a later OnNavigatedTo does not unload it
            // a second time.
            SettingControlViewModel?.OnUnLoad();
            SettingControlViewModel = null;
        }
    }
}
