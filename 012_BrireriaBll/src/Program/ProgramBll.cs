/*
 * Process-wide singleton for program-editing actions. The cancel runs synchronously through
 * LoadController, so the returned task is already complete when awaited.
 */
using Brireria.Base.ComBLL.File;

namespace Brireria.Bll.Program
{
    /// <summary>
    /// 节目编辑的业务入口
    /// </summary>
    public sealed class ProgramBll
    {
        public static ProgramBll Instance { get; } = new();

        private ProgramBll()
        {
        }

        /// <summary>
        /// 切换页前取消各页正在进行的文件加载
        /// </summary>
        public Task CancelAllLoadingFilesAsync()
        {
            LoadController.Instance.CancelAll();
            return Task.CompletedTask;
        }
    }
}
