namespace Brireria.Core.Program.MediaTransform;

/// <summary>
/// 图片/视频素材服务端变换：与 WPF RotateTransform / ScaleTransform 语义对齐。
/// </summary>
public enum MediaTransformOp
{
    /// <summary>沿中心顺时针旋转（度）</summary>
    Rotate,
    /// <summary>水平翻转（与 ScaleX=-1 一致）</summary>
    FlipHorizontal,
    /// <summary>垂直翻转（与 ScaleY=-1 一致）</summary>
    FlipVertical
}
