/*
 * Exposes a bindable PagePath string set through SetProperty, alongside two pack URI constants for
 * a debug page and a schedule page.
 */
using System;
using Brireria.Bll.Model.Device;
using Brireria.UI.Common.Helper;
using Brireria.UI.Common.ViewModel;

namespace Brireria.UI.Device.ViewModel
{
    internal class ScreenOnlineBasePageViewModel : UiDeviceSelectedViewModel
    {
        private const string REALTIME_DEBUGGING_VIEW_PATH = "/UI.RealTimeDebug;component/View/DebugPage.xaml";
        private string _pagePath;
        private const string SCHEDULE_PAGE_VIEW_PATH = "/UI.Schedule;component/View/SchedulePage.xaml";
        private readonly WpfPageHelper _wpfPageHelper = new WpfPageHelper();

        public ScreenOnlineBasePageViewModel(Action<object> refresh)
            : base(false)
        {
        }

        public string PagePath
        {
            get
            {
                return _pagePath;
            }
            set
            {
                SetProperty(ref _pagePath, value);
            }
        }

        /// <summary>
        /// Selection changes in the device tree leave the page path untouched.
        /// </summary>
        protected override void OnTreeItemSelectChanged(TreeItemModel model)
        {
        }
    }
}
