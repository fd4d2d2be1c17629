/*
 * Exposes the publish task center as a single lazily built instance. The private constructor makes
 * GetInstance the only way to reach it.
 */
namespace Brireria.Core.TaskCenter
{
    /// <summary>
    /// 发布任务中心（节目、排期发布），全局唯一
    /// </summary>
    public class PublichTaskManager : AbstractTaskManager
    {
        private static readonly Lazy<PublichTaskManager> _instance = new(() => new PublichTaskManager());

        private PublichTaskManager()
        {
        }

        public static PublichTaskManager GetInstance() => _instance.Value;
    }
}
