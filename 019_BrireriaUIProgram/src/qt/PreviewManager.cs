/*
 * Process-wide registry of live preview objects. Containers and widgets sit in separate
 * dictionaries keyed by uuid, guarded by one lock. An add overwrites an existing entry for the
 * same uuid without disposing the old preview. The dispose methods remove entries inside the lock
 * but call the native Dispose only after releasing it, so native destruction never runs while the
 * lock is held.
 */
using Brireria.Base.Log;

namespace Brireria.UI.Program.qt
{
    /// <summary>
    /// 当前画布上的窗口/控件预览，按 uuid 登记
    /// </summary>
    public class PreviewManager
    {
        public static PreviewManager Instance { get; } = new PreviewManager();

        private readonly object _lock = new object();
        private readonly Dictionary<string, ContainerPreview> _containers = new Dictionary<string, ContainerPreview>();
        private readonly Dictionary<string, WidgetPreviewBase> _widgets = new Dictionary<string, WidgetPreviewBase>();

        public void AddContainerPreview(string uuid, ContainerPreview preview)
        {
            lock (_lock) _containers[uuid] = preview;
        }

        public void AddWidgetPreview(string uuid, WidgetPreviewBase preview)
        {
            lock (_lock) _widgets[uuid] = preview;
        }

        public ContainerPreview GetContainerPreview(string uuid)
        {
            if (uuid == null) return null;
            lock (_lock) return _containers.TryGetValue(uuid, out var preview) ? preview : null;
        }

        public WidgetPreviewBase GetWidgetPreview(string uuid)
        {
            if (uuid == null) return null;
            lock (_lock) return _widgets.TryGetValue(uuid, out var preview) ? preview : null;
        }

        /// <summary>
        /// 按原生 id 查找窗口或控件
        /// </summary>
        public MediaWidgetBase GetWidgetPreviewById(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            lock (_lock)
            {
                // Matches by native id string instead of by uuid key. This is a linear scan that
                // reads each preview's id from native memory, and containers are checked before
                // widgets.
                return (MediaWidgetBase)_containers.Values.FirstOrDefault(c => c.IdString == id)
                       ?? _widgets.Values.FirstOrDefault(w => w.IdString == id);
            }
        }

        public void DisposeWidgetPreview(string uuid, string containerUuid = null)
        {
            WidgetPreviewBase preview;
            lock (_lock)
            {
                // A null or unknown uuid returns quietly, with nothing logged or disposed.
                if (uuid == null || !_widgets.Remove(uuid, out preview)) return;
            }
            NLogHelper.LogDebug(LogModuleType.Program, $"DisposeWidgetPreview widget={uuid} container={containerUuid}");
            preview.Dispose();
        }

        /// <summary>
        /// 销毁窗口及其中的控件
        /// </summary>
        public void DisposeWidgetContainerPreview(string uuid)
        {
            ContainerPreview container;
            List<WidgetPreviewBase> children;
            lock (_lock)
            {
                if (uuid == null || !_containers.Remove(uuid, out container)) return;
                var containerId = container.GetId();
                // Children are the widgets whose ContainerId equals the container's native
                // pointer. They are collected first and then removed by key, because a dictionary
                // cannot be changed while it is being enumerated.
                children = _widgets.Where(w => w.Value.ContainerId == containerId).Select(w => w.Value).ToList();
                foreach (var key in _widgets.Where(w => w.Value.ContainerId == containerId).Select(w => w.Key).ToList())
                    _widgets.Remove(key);
            }
            // Children are destroyed before their container.
            children.ForEach(w => w.Dispose());
            container.Dispose();
        }

        public void DisposeAll()
        {
            List<MediaWidgetBase> all;
            lock (_lock)
            {
                // Widgets come first in the list, so they are disposed before the containers.
                all = _widgets.Values.Cast<MediaWidgetBase>().Concat(_containers.Values).ToList();
                _widgets.Clear();
                _containers.Clear();
            }
            all.ForEach(p => p.Dispose());
        }
    }
}
