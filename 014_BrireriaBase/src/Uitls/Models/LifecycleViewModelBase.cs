namespace Brireria.Base.Uitls.Models;

/// <summary>
/// 带页面生命周期（加载/卸载）的视图模型基类
/// </summary>
public class LifecycleViewModelBase : ViewModelBase
{
    /// <summary>
    /// 是否处于已加载状态
    /// </summary>
    public bool IsLoaded { get; protected set; }

    /// <summary>
    /// 页面加载
    /// </summary>
    public virtual void OnLoaded()
    {
        IsLoaded = true;
    }

    /// <summary>
    /// 页面卸载
    /// </summary>
    public virtual void OnUnLoad()
    {
        IsLoaded = false;
    }
}
