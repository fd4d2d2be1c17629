/*
 * Backs the sensor page. It shows the sensor list read back from the device and a vendor choice
 * built from the default support file plus one JSON file per locally added vendor. LoadSensorList
 * stores the list, rebuilds the vendors and then selects the vendor of the first connected sensor.
 * Any change of the selected vendor, including the one LoadSensorList makes, sets CanSensorApply
 * to true.
 */
using System.Collections.ObjectModel;
using System.IO;
using Brireria.Base.Uitls.Models;
using Brireria.Base.Utils.Helper;
using Brireria.Core.Device.Control.ExternalDevice.Model;
using Config;

namespace Brireria.UI.MonitorControl.Models
{
    /// <summary>
    /// （本板）传感器页：设备上的传感器与可选厂商。厂商来自默认配置文件与本地添加的厂商文件
    /// （SensorConfigFolder 下的 厂商名.json）；改选厂商后即可应用。
    /// </summary>
    public class SensorModel : ViewModelBase
    {
        private SensorList _sensorList;
        private ComboBoxMenuItem _selectedVendor;
        private bool _canSensorApply;

        public SensorList SensorList
        {
            get => _sensorList;
            set => SetProperty(ref _sensorList, value);
        }

        public ObservableCollection<ComboBoxMenuItem> Vendors { get; } = new ObservableCollection<ComboBoxMenuItem>();

        public ComboBoxMenuItem SelectedVendor
        {
            get => _selectedVendor;
            set
            {
                // Only a real change enables applying; assigning the vendor that is already
                // selected leaves CanSensorApply as it is.
                if (SetProperty(ref _selectedVendor, value))
                {
                    CanSensorApply = true;
                }
            }
        }

        public bool CanSensorApply
        {
            get => _canSensorApply;
            set => SetProperty(ref _canSensorApply, value);
        }

        /// <summary>
        /// 显示设备回读的传感器；选中第一个已接入传感器的厂商（没有时选第一个厂商）
        /// </summary>
        public void LoadSensorList(SensorList sensorList)
        {
            SensorList = sensorList;
            ReloadComboBox();
            // A null list or no connected sensor gives null here. The fallback then picks the
            // first vendor, or null when the list is empty.
            var connectedVendor = sensorList?.Sensors?.FirstOrDefault(s => s.Connected)?.VendorAliasName;
            SelectedVendor = Vendors.FirstOrDefault(v => v.Name == connectedVendor) ?? Vendors.FirstOrDefault();
        }

        /// <summary>
        /// 重建厂商列表，保留当前选中的厂商
        /// </summary>
        public void ReloadComboBox()
        {
            // Captured before Vendors.Clear so the same vendor can be picked again from the
            // rebuilt list.
            var selectedName = SelectedVendor?.Name;
            var names = new List<string>();
            // A null result from reading the default file adds no names.
            var defaultConfig = FileManager.ObjectFromFile<SupportSensorConfigModel>(CommonFolderHelper.DefaultSupportSensorPath);
            names.AddRange(defaultConfig?.Sensors?.Select(s => s.VendorAliasName) ?? Enumerable.Empty<string>());
            // Vendor names are the file names without extension, so VendorA.json adds the vendor
            // VendorA.
            names.AddRange(Directory.GetFiles(CommonFolderHelper.SensorConfigFolder, "*.json").Select(Path.GetFileNameWithoutExtension));

            Vendors.Clear();
            // Empty names are dropped, and a vendor found both in the default file and as a local
            // file is listed once.
            foreach (var name in names.Where(n => !string.IsNullOrEmpty(n)).Distinct())
            {
                Vendors.Add(new ComboBoxMenuItem { Name = name });
            }

            // Writes the field, not the property, so rebuilding the list does not enable applying.
            // The explicit notification then refreshes the binding, and the selection is cleared
            // if the old vendor is no longer listed.
            _selectedVendor = Vendors.FirstOrDefault(v => v.Name == selectedName);
            RaisePropertyChanged(nameof(SelectedVendor));
        }
    }
}
