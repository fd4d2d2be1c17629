/*
 * Runs the home card for peripherals, which has a fixed, language-aware title and opens the
 * peripheral details page. It records the device model only when the model is online.
 */
using Brireria.Base.Log;
using Brireria.Base.TrackingPoint.Models.Enums;
using Brireria.Base.Utils.Helper;
using Brireria.Bll.Device.Control;
using Brireria.Bll.Model.Device;
using brireria.Core.Device.Model.Device;
using brireria.Core.Device.Model.Protocol;
using Brireria.Core.Device.WebSocketChannel;
using Brireria.Core.Device.WebSocketChannel.Model;
using Brireria.UI.Common.Component;

namespace Brireria.UI.MonitorControl.ViewModel.Home.SettingItem
{
    //外设卡片
    public class PeripheralSettingItemViewModel : AbsSettingItemViewModel
    {
        private const string TitleResourceName = "Control_Peripherals";
        /// <summary>
        /// Updated only for online devices, so it keeps the last online device when an offline
        /// model arrives.
        /// </summary>
        public DeviceModel? Device { get; set; } = null;

        public PeripheralSettingItemViewModel()
        {
            IsSingleZoneButton = true;
            Title = ResourceDictionaryManager.GetResource(TitleResourceName);
            // The title is translated again on every language change.
            RegisterLanguageChangedHandler(LanguageChanged);
        }

        private void LanguageChanged(object? sender, Config.LanguageType e)
        {
            Title = ResourceDictionaryManager.GetResource(TitleResourceName);
        }

        protected override MonitorHomeSettingDetailsViewType GetDetailsPageViewType()
        {
            return MonitorHomeSettingDetailsViewType.Peripheral;
        }

        protected override void OnUpdateDeviceModel(DeviceModel? deviceModel)
        {
            // Offline or null models are ignored rather than clearing Device.
            if (deviceModel != null && deviceModel.Status == DeviceStatus.Online)
            {
                this.Device = deviceModel;
            }
        }

    }
}
