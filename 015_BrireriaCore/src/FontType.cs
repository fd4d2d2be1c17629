/// <summary>
/// Implicit values are Default 0, System 1, Custom 2. Reordering renumbers them.
/// </summary>
public enum FontType
{
    /// <summary>
    /// 默认字体
    /// </summary>
    Default,
    /// <summary>
    /// 系统字体
    /// </summary>
    System,
    /// <summary>
    /// 自定义字体
    /// </summary>
    Custom
}
