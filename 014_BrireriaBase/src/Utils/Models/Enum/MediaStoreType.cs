/*
 * Gives each media kind one number from 0 to 14 and lets several names share a number, so aliases
 * compare equal and parse to the same value.
 */
namespace Brireria.Base.Utils.Models.Enum;

/// <summary>
/// 资源类型（其他名称紧随其值声明，ToString() 仍给出首个名称）
/// </summary>
public enum MediaStoreType
{
    /// <summary>图片</summary>
    PICTURE = 0,
    /// <summary>
    /// Because aliases share a value, a switch listing both PICTURE and Image as cases fails to
    /// compile with duplicate labels.
    /// </summary>
    Image = PICTURE,
    IMG = PICTURE,
    IMG_TYPE = PICTURE,
    PhotoSource = PICTURE,

    /// <summary>视频</summary>
    VIDEO = 1,
    Video = VIDEO,
    VIDEO_TYPE = VIDEO,

    /// <summary>动图</summary>
    GIF = 2,
    Gif = GIF,

    /// <summary>文档</summary>
    WORD = 3,
    Word = WORD,
    WORD_TYPE = WORD,

    /// <summary>表格</summary>
    EXCEL = 4,
    /// <summary>
    /// Both spreadsheet extension names map to 4, not to Table's 6.
    /// </summary>
    XLS_EXTEND_TYPE = EXCEL,
    XLSX_EXTEND_TYPE = EXCEL,

    /// <summary>演示文稿</summary>
    PPT = 5,
    PPT_TYPE = PPT,

    /// <summary>表格</summary>
    Table = 6,

    /// <summary>数据库</summary>
    DATABASE = 7,

    /// <summary>其他</summary>
    NONE = 8,

    /// <summary>文档</summary>
    PDF = 9,
    Pdf = PDF,
    PDF_TYPE = PDF,

    /// <summary>音频</summary>
    Audio = 10,
    AUDIO_TYPE = Audio,

    /// <summary>Flash 动画</summary>
    Swf = 11,

    /// <summary>网页文件</summary>
    Html = 12,

    /// <summary>网址</summary>
    Webpage = 13,

    /// <summary>AI 天气</summary>
    AIWeather = 14
}
