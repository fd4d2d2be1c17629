namespace Brireria.Base.FrameRouter.Attributes;

/// <summary>
/// 标在路由页面上：进入页面须先通过此类型的鉴权动作（如高级登录）。
/// </summary>
[AttributeUsage(AttributeTargets.Class, Inherited = false)]
public sealed class RequiresAuthAttribute : Attribute
{
    public RequiresAuthAttribute(Type authActionType)
    {
        AuthActionType = authActionType;
    }

    public Type AuthActionType { get; }
}
