namespace Brireria.Base.Utils.Helper;

/// <summary>
/// 媒体变换文件命名常量（<c>原名_F_ccw_N</c> 结构化片段及镜像码）
/// </summary>
public static class MediaTransformConstants
{
    /// <summary>
    /// 文件名段之间的分隔符
    /// </summary>
    public const char FileNameSegmentSeparator = '_';

    /// <summary>
    /// 带变换信息的文件名拆分后的片段数量
    /// </summary>
    public const int RotateFileNameSegmentCount = 3;

    /// <summary>
    /// 变换角度取值范围（度）
    /// </summary>
    public const int FullCircleDegrees = 360;

    /// <summary>
    /// 析取角度用的步长（度）
    /// </summary>
    public const int AngleStepDegrees = 90;

    /// <summary>
    /// 角度（度）
    /// </summary>
    public const int Angle0 = 0;

    /// <summary>
    /// 角度（度）
    /// </summary>
    public const int Angle90 = 90;

    /// <summary>
    /// 角度（度）
    /// </summary>
    public const int Angle180 = 180;

    /// <summary>
    /// 角度（度）
    /// </summary>
    public const int Angle270 = 270;

    /// <summary>
    /// 镜像码：不翻转
    /// </summary>
    public const string MirrorNone = "N";

    /// <summary>
    /// 镜像码：水平镜像
    /// </summary>
    public const string MirrorHorizontal = "H";

    /// <summary>
    /// 镜像码：垂直镜像
    /// </summary>
    public const string MirrorVertical = "V";

    /// <summary>
    /// 镜像码：水平 + 垂直镜像
    /// </summary>
    public const string MirrorBoth = "HV";
}
