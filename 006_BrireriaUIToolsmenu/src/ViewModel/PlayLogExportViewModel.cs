using System.Windows.Input;
using Brireria.Base.Uitls.Models;
using brireria.Core.Device.Model.Device;
using Microsoft.Practices.Composite.Presentation.Commands;

namespace Brireria.UI.Toolsmenu.ViewModel
{
    /// <summary>
    /// 播放日志导出对话框：选择起止日期与保存目录，确认后给出 ExportResult 并关闭（RequestClose(true)）
    /// </summary>
    public class PlayLogExportViewModel : ViewModelBase
    {
        /// <summary>设备上播放日志的目录</summary>
        public const string DevicePlayLogFolder = "/sdcard/nova/viplex_terminal/playlog";

        /// <summary>一次最多导出的天数</summary>
        public const int MaxDays = 31;

        private readonly DeviceModel _device;
        private DateTime _startDate = DateTime.Today;
        private DateTime _endDate = DateTime.Today;
        private string _saveFolder = string.Empty;
        private bool _isBusy;

        public PlayLogExportViewModel(DeviceModel device)
        {
            _device = device;
            ConfirmCommand = new DelegateCommand<object>(_ => Confirm());
            CancelCommand = new DelegateCommand<object>(_ => RequestClose?.Invoke(false));
        }

        public event Action<bool> RequestClose;

        public ICommand ConfirmCommand { get; }

        public ICommand CancelCommand { get; }

        public PlayLogExportResult ExportResult { get; private set; }

        public DateTime StartDate
        {
            get => _startDate;
            set => SetProperty(ref _startDate, value);
        }

        public DateTime EndDate
        {
            get => _endDate;
            set => SetProperty(ref _endDate, value);
        }

        public string SaveFolder
        {
            get => _saveFolder;
            set => SetProperty(ref _saveFolder, value);
        }

        public bool IsBusy
        {
            get => _isBusy;
            set => SetProperty(ref _isBusy, value);
        }

        /// <summary>
        /// 起止日期有效（开始不晚于结束，不超过 MaxDays 天）且保存目录存在时给出结果并关闭
        /// </summary>
        public bool Confirm()
        {
            var days = (EndDate.Date - StartDate.Date).Days + 1;
            if (_device == null || days < 1 || days > MaxDays || !Directory.Exists(SaveFolder))
            {
                return false;
            }

            ExportResult = new PlayLogExportResult
            {
                StartDate = StartDate.Date,
                EndDate = EndDate.Date,
                DatesInRange = Enumerable.Range(0, days).Select(i => StartDate.Date.AddDays(i).ToString("yyyy-MM-dd")).ToList(),
                BaseUrl = DevicePlayLogFolder,
                SaveFolder = SaveFolder
            };
            RequestClose?.Invoke(true);
            return true;
        }
    }
}
