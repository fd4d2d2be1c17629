using System;

namespace Brireria.Base.Uitls.Enums;

/// <summary>
/// 排序 
/// </summary>
public enum SortColumnTypeEnum
{
    /// <summary>
    /// 名称 
    /// </summary>
    Name = 0,

    /// <summary>
    /// 大小 
    /// </summary>
    ScreenSize = 1,

    /// <summary>
    /// 文件大小 
    /// </summary>
    FileSize = 2,
    
    /// <summary>
    /// 时间 
    /// </summary>
    DateTime = 3,
    
}  
