/*
 * Keeps the latest topology epoch. A restore request passes when its epoch is equal or greater:
 * after epoch 4 is recorded, epoch 4 passes and epoch 3 does not.
 */
namespace Brireria.UI.Program.Helper
{
    /// <summary>
    /// 记录最近一次显示拓扑变化的轮次；较早轮次的稳定/前台恢复请求视为过期
    /// </summary>
    public class DisplayTopologyEpochTracker
    {
        public int CurrentEpoch { get; private set; }

        public void OnTopologyTransition(int epoch)
        {
            CurrentEpoch = epoch;
        }

        public bool IsGpuRestoreEpochCurrent(int epoch)
        {
            return epoch >= CurrentEpoch;
        }
    }
}
