namespace Brireria.Base.Utils.Helper.Office;

/// <summary>
/// OfficeHelper 操作结果标识码
/// </summary>
public enum OfficeHelperResultCode
{
    /// <summary>转换成功</summary>
    Success = 0,

    /// <summary>文件被占用 / 无权限读取</summary>
    FileOccupied = 1,

    /// <summary>输出路径创建失败</summary>
    CreateOutputPathFailed = 2,

    /// <summary>请求参数类型不一致</summary>
    InconsistentRequestParameterTypes = 3,

    /// <summary>离线且未安装 WPS</summary>
    OfflineAndWpsNotInstalled = 4,
    NoSupportWord = OfflineAndWpsNotInstalled,

    /// <summary>其他未指定异常</summary>
    OtherError = 5,
    GeneralConvertError = OtherError,

    /// <summary>源文件不存在</summary>
    SourceFileNotFound = 6,

    /// <summary>PDF 已加密</summary>
    EncryptedPdf = 7,

    /// <summary>PDF 损坏或非法</summary>
    InvalidPdf = 8,

    /// <summary>调用方取消操作</summary>
    Cancelled = 9,
    ConversionCanceled = Cancelled,
}
