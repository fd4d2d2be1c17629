using Brireria.Base.Uitls.Models;

namespace Brireria.UI.MonitorControl.ViewModel.ControlChildVM
{
    /// <summary>
    /// 设置页一个区块的读写状态：进行中、失败（成功时两者皆否）
    /// </summary>
    public class ErrorUcvm : ViewModelBase
    {
        private bool _isWorking;
        private bool _isError;

        public bool IsWorking
        {
            get => _isWorking;
            set => SetProperty(ref _isWorking, value);
        }

        public bool IsError
        {
            get => _isError;
            set => SetProperty(ref _isError, value);
        }

        public void SetWorking()
        {
            IsWorking = true;
            IsError = false;
        }

        public void SetSuccess()
        {
            IsWorking = false;
            IsError = false;
        }

        public void SetFail()
        {
            IsWorking = false;
            IsError = true;
        }
    }
}
