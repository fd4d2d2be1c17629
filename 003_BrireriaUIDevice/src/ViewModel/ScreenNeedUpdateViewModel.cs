/*
 * Shows an upgrade prompt for the device picked in the tree, built from a resource template filled
 * with the application version and the device's system version prefixed with "V". The text is
 * rebuilt on device selection and again on language or theme change, so it follows the current
 * resource dictionary.
 */
using Config;
using Config.Models;
using Brireria.Base.Log;
using Brireria.Base.Utils.Helper;
using Brireria.Bll.Model.Device;
using Brireria.UI.Common.ViewModel;

namespace Brireria.UI.Device.ViewModel
{
    public class ScreenNeedUpdateViewModel : UiDeviceSelectedViewModel
    {
        private string _upgradeTip;

        /// <summary>
        /// Empty until a device is selected, so a rebuild before then shows the version as just
        /// "V".
        /// </summary>
        private string versionName = string.Empty;

        public ScreenNeedUpdateViewModel()
            : base(false)
        {
            // Removing before adding keeps this instance's handler registered at most once per
            // event.
            CommonAppConfig.AppLanguageChanged -= LanguageChanged;
            CommonAppConfig.AppLanguageChanged += LanguageChanged;
            CommonAppConfig.AppThemeTypeChanged -= ThemeTypeChanged;
            CommonAppConfig.AppThemeTypeChanged += ThemeTypeChanged;
        }

        private void ThemeTypeChanged(object sender, AppThemeType e)
        {
            UpgradeTip = string.Format(ResourceDictionaryManager.GetResource("UpgradeTipText"), CommonAppConfig.VersionName, $"V{versionName}");
        }

        private void LanguageChanged(object sender, LanguageType e)
        {
            UpgradeTip = string.Format(ResourceDictionaryManager.GetResource("UpgradeTipText"), CommonAppConfig.VersionName, $"V{versionName}");
        }

        protected override void OnTreeItemSelectChanged(TreeItemModel model)
        {
            // Only single devices with version info update the text; groups and devices without a
            // version keep the previous tip and are only logged.
            if (model is TreeDeviceItemModel treeDeviceItemModel && !treeDeviceItemModel.IsGroup && treeDeviceItemModel.DeviceModel.Version != null)
            {
                versionName = treeDeviceItemModel.DeviceModel.Version.SystemVersionName;
                UpgradeTip = string.Format(ResourceDictionaryManager.GetResource("UpgradeTipText"), CommonAppConfig.VersionName, $"V{versionName}");
            }
            else
            {
                NLogHelper.LogDebug($"选中分组，升级引导界面，不处理:{model?.Name}");
            }
        }

        public string UpgradeTip
        {
            get
            {
                return _upgradeTip;
            }
            set
            {
                SetProperty(ref _upgradeTip, value);
            }
        }
    }
}
