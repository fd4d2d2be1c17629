namespace Brireria.Base.Uitls.Enums;

/// <summary>
/// 排序 
/// </summary>
public enum SortEnum
{
    /// <summary>
    /// 默认排序 
    /// </summary>
    Default = 0,

    /// <summary>
    /// 升序 
    /// </summary>
    ASC = 1,

    /// <summary>
    /// 降序 
    /// </summary>
    DES = 2

}  
