/*
 * Holds the input and outcome of a media transform. The request names the current file and the
 * operation. The result carries either an output path or a short failure reason.
 */
namespace Brireria.Core.Program.MediaTransform;

public sealed class MediaTransformRequest
{
    public required string        WidgetUuid      { get; init; }
    public required string        CurrentFilePath { get; init; }
    public          string?       DataSource      { get; init; }
    public          string?       SourceMediaMd5  { get; init; }
    public          string?       SourceOriginalPath { get; init; }

    public required MediaTransformOp Op            { get; init; }
    /// <summary>
    /// Rotation reads only the sign of DeltaAngle; a null or zero value is rejected.
    /// </summary>
    public          int?             DeltaAngle    { get; init; }
    public          bool?            FlipHorizontal { get; init; }
}

public sealed class MediaTransformResult
{
    public bool   Success     { get; init; }
    public string? OutputPath  { get; init; }
    public string? FailReason  { get; init; }
    public int?   RotationAngle { get; init; }

    /// <summary>
    /// RotationAngle stays null unless the caller passes one.
    /// </summary>
    public static MediaTransformResult Ok(string path, int? rotationAngle = null) => new()
    {
        Success       = true,
        OutputPath    = path,
        RotationAngle = rotationAngle
    };
    /// <summary>
    /// OutputPath and RotationAngle are left null on failure.
    /// </summary>
    public static MediaTransformResult Fail(string reason)  => new() { Success = false, FailReason = reason };
}
