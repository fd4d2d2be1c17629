/*
 * Base for single-device home cards that holds the bindable card state. Both commands end in
 * NavigateToDetails, which opens the details page through MonitorHomeSettingRouter with the card's
 * view type and current tree item. A card click first reports a tracking event with the card's
 * operation type and current device, while a More click navigates without tracking.
 * IsSingleZoneButton is only a bindable flag here, and both commands are always created.
 */
using System.Windows.Input;
using System.Windows.Media;
using Brireria.Base.TrackingPoint.Models.Enums;
using Brireria.UI.Common.Component;
using Brireria.UI.MonitorControl.Helper;
using Microsoft.Practices.Composite.Presentation.Commands;

namespace Brireria.UI.MonitorControl.ViewModel.Home
{
    /// <summary>
    /// 监控首页的一张状态卡片：标题、状态文本、加载/异常标记。
    /// 单区卡片（IsSingleZoneButton）点整张卡进入详情页；双区卡片点卡片做卡片自己的操作，点“更多”进入详情页。
    /// </summary>
    public abstract class AbsSettingItemViewModel : AbsSettingViewModel
    {
        private string _title;
        private string _currentStatusDesc;
        private bool _isSingleZoneButton;
        private bool _isLoading;
        /// <summary>
        /// IsError and IsLoading are plain flags that this class never sets itself.
        /// </summary>
        private bool _isError;
        private ImageSource _leftUpImagePath;
        private bool _isDisplayTimeSynchronizationModeImage;
        private string _timeSynchronizationModeToolTipText;

        protected AbsSettingItemViewModel()
        {
            CardClickCommand = new DelegateCommand<object>(OnCardClickAction);
            MoreClickCommand = new DelegateCommand<object>(OnMoreClickAction);
        }

        public string Title
        {
            get => _title;
            set => SetProperty(ref _title, value);
        }

        /// <summary>
        /// 卡片上的状态文本
        /// </summary>
        public string CurrentStatusDesc
        {
            get => _currentStatusDesc;
            set => SetProperty(ref _currentStatusDesc, value);
        }

        public bool IsSingleZoneButton
        {
            get => _isSingleZoneButton;
            set => SetProperty(ref _isSingleZoneButton, value);
        }

        public bool IsLoading
        {
            get => _isLoading;
            set => SetProperty(ref _isLoading, value);
        }

        public bool IsError
        {
            get => _isError;
            set => SetProperty(ref _isError, value);
        }

        /// <summary>
        /// 卡片左上角的模式图标
        /// </summary>
        public ImageSource LeftUpImagePath
        {
            get => _leftUpImagePath;
            set => SetProperty(ref _leftUpImagePath, value);
        }

        public bool IsDisplayTimeSynchronizationModeImage
        {
            get => _isDisplayTimeSynchronizationModeImage;
            set => SetProperty(ref _isDisplayTimeSynchronizationModeImage, value);
        }

        public string TimeSynchronizationModeToolTipText
        {
            get => _timeSynchronizationModeToolTipText;
            set => SetProperty(ref _timeSynchronizationModeToolTipText, value);
        }

        public ICommand CardClickCommand { get; }

        public ICommand MoreClickCommand { get; }

        /// <summary>
        /// 卡片对应的详情页
        /// </summary>
        protected abstract MonitorHomeSettingDetailsViewType GetDetailsPageViewType();

        /// <summary>
        /// 点击卡片时上报的操作
        /// </summary>
        protected virtual TerminalControlOperationType GetCardClickOperationType()
        {
            return TerminalControlOperationType.TerminalControlPlayControlTabClick;
        }

        /// <summary>
        /// 点击卡片：上报后进入详情页
        /// </summary>
        protected virtual void OnCardClickAction(object obj)
        {
            // aok is the current device and is still null if no device has been selected.
            MonitorControlTrackingUtil.TrackDeviceEntryClick(GetCardClickOperationType(), aok);
            NavigateToDetails();
        }

        /// <summary>
        /// 点击“更多”：进入详情页
        /// </summary>
        protected virtual void OnMoreClickAction(object obj)
        {
            NavigateToDetails();
        }

        /// <summary>
        /// Shared by both commands. The details page receives the view type and
        /// CurrentTreeItemModel, which stays null until a device is selected. Nothing happens when
        /// the router is null.
        /// </summary>
        private void NavigateToDetails()
        {
            RouterManager.Instance.MonitorHomeSettingRouter?.NavigateTo(MonitorHomeSettingRouterName.MonitorHomeSettingDetails,
                new Dictionary<string, object>
                {
                    { MonitorHomeSettingRouterName.ViewTypeParameter, GetDetailsPageViewType() },
                    { MonitorHomeSettingRouterName.TreeItemParameter, CurrentTreeItemModel },
                });
        }
    }
}
