/*
 * Adapts callers that pass the image list by ref to the out-based GetImages, and returns the
 * helper's result code unchanged.
 */
namespace Brireria.Base.Utils.Helper.Office;

/// <summary>
/// GetImages 的 ref 形式（调用方以 ref 传入结果列表）；转给 out 形式，结果写回该变量
/// </summary>
public static class OfficeHelperRefExtensions
{
    public static OfficeHelperResultCode GetImages(this IOfficeHelper helper, string filePath, string outputPath,
        ref List<string> outputImages, IOfficeConversionParameters conversionParameters)
    {
        var result = helper.GetImages(filePath, outputPath, out List<string> images, conversionParameters);
        // The helper's list replaces whatever the caller's variable held before.
        outputImages = images;
        return result;
    }
}
