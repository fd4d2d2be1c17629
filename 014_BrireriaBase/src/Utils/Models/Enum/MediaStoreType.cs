namespace Brireria.Base.Utils.Models.Enum;

/// <summary>
/// 资源类型
/// </summary>
public enum MediaStoreType
{
    /// <summary>图片</summary>
    PICTURE = 0,

    /// <summary>视频</summary>
    VIDEO = 1,

    /// <summary>动图</summary>
    GIF = 2,

    /// <summary>文档</summary>
    WORD = 3,

    /// <summary>表格</summary>
    EXCEL = 4,

    /// <summary>演示文稿</summary>
    PPT = 5,

    /// <summary>表格</summary>
    Table = 6,

    /// <summary>数据库</summary>
    DATABASE = 7,

    /// <summary>其他</summary>
    NONE = 8,

    /// <summary>文档</summary>
    PDF = 9
}
