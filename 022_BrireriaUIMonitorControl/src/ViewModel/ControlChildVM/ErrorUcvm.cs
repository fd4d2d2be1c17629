/*
 * Maps success and failure onto the base class's SetComplete, passing true and false respectively.
 */
using Brireria.UI.MonitorControl.Models;

namespace Brireria.UI.MonitorControl.ViewModel.ControlChildVM
{
    /// <summary>
    /// 设置页一个区块的读写状态：进行中、失败（成功时两者皆否）
    /// </summary>
    public class ErrorUcvm : ErrorUCViewMode
    {
        public void SetSuccess() => SetComplete(true);

        public void SetFail() => SetComplete(false);
    }
}
