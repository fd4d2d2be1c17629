/*
 * Names a page's view-model type. The attribute is not inherited by subclasses, and the router
 * creates the type through its parameterless constructor.
 */
namespace Brireria.Base.FrameRouter.Attributes;

/// <summary>
/// 标在路由页面上：路由创建页面时同时创建此类型的视图模型并设为页面的 DataContext。
/// </summary>
[AttributeUsage(AttributeTargets.Class, Inherited = false)]
public sealed class InjectViewModelAttribute : Attribute
{
    public InjectViewModelAttribute(Type viewModelType)
    {
        ViewModelType = viewModelType;
    }

    public Type ViewModelType { get; }
}
