/*
 * Base for setting pages inside the details page. Derived pages override read-back and apply, and
 * the stored callback lets them report button changes to the details page.
 */
using Brireria.Bll.Model.Device;

namespace Brireria.UI.MonitorControl.ViewModel.Home
{
    /// <summary>
    /// 详情页中的一个设置页：标题、回读、应用；通过 OnUpdateParentHandle 通知详情页显示哪些按钮
    /// </summary>
    public abstract class AbsSettingControlViewModel : AbsSettingViewModel
    {
        /// <summary>
        /// 详情页的更新回调
        /// </summary>
        protected Action<MonitorHomeSettingUpdateInfo> OnUpdateParentHandle;

        public abstract string GetTitle();

        /// <summary>
        /// 回读设备当前设置
        /// </summary>
        public virtual Task<bool> OnReadBack()
        {
            // The default completes with false without touching the device.
            return Task.FromResult(false);
        }

        /// <summary>
        /// 把设置应用到设备
        /// </summary>
        public virtual Task<bool> OnApply()
        {
            return Task.FromResult(false);
        }

        public virtual void SetOnUpdateParentHandle(Action<MonitorHomeSettingUpdateInfo> onUpdateParentHandle)
        {
            OnUpdateParentHandle = onUpdateParentHandle;
        }

        /// <summary>
        /// 进入详情页时调用，parameter 为导航参数；返回 false 表示不能显示
        /// </summary>
        public virtual bool OnAttached(TreeItemModel treeItemModel, Dictionary<string, object> parameter)
        {
            // The default passes the tree item on, so a device item becomes the current device,
            // and the page is always allowed.
            OnTreeItemModelChanged(treeItemModel);
            return true;
        }
    }
}
