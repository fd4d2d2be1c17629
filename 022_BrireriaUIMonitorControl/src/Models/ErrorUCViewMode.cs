/*
 * SetWorking clears the error flag before marking the read busy. SetComplete clears busy, sets
 * IsError to the opposite of the success flag, and then calls OnCompleteAction, if one is set,
 * with that same flag.
 */
using Brireria.Base.Uitls.Models;

namespace Brireria.UI.MonitorControl.Models
{
    /// <summary>
    /// 一次读取的加载/失败状态：SetWorking 开始读取，SetComplete 结束并回调 OnCompleteAction（参数为是否成功）
    /// </summary>
    public class ErrorUCViewMode : ViewModelBase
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

        public Action<bool> OnCompleteAction { get; set; }

        public void SetWorking()
        {
            IsError = false;
            IsWorking = true;
        }

        public void SetComplete(bool isSuccess)
        {
            IsWorking = false;
            // The error state is set before the callback runs, so a handler already sees the final
            // state.
            IsError = !isSuccess;
            OnCompleteAction?.Invoke(isSuccess);
        }
    }
}
