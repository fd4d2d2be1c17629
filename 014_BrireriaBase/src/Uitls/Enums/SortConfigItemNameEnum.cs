namespace Brireria.Base.Uitls.Enums;

/// <summary>
/// 排序配置 
/// </summary>
public enum SortConfigItemNameEnum
{
    /// <summary>
    /// Only member; as 0 it also equals default(SortConfigItemNameEnum).
    /// </summary>
    Solution = 0

}  
